/*
 * Runs the dialog view model's close callback with a null result when this view leaves the visual
 * tree.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using System;

sealed partial class MessageDialogView : UserControl
{
    #region Init
    public MessageDialogView()
    {
        InitializeComponent();
        DetachedFromVisualTree += OnWindowDetachedFromVisualTree;
    }
    #endregion

    #region Event's
    private async void OnWindowDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is DialogViewModel viewModel && viewModel.CloseCallbackAsync is not null)
        {
            await viewModel.CloseCallbackAsync.Invoke(null);
            // Cleared after the await, so a later detach with the same view model skips the
            // callback.
            viewModel.CloseCallbackAsync = null;
        }
    }
    #endregion
}
