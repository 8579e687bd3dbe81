using System.ComponentModel;
using Avalonia.Controls;

internal sealed partial class ItemListView : UserControl
{
    public ItemListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void because Avalonia event handlers must return void.
    /// </summary>
    private async void ContextMenu_OnOpening(object? sender, CancelEventArgs e)
    {
        // Refresh whether the clipboard holds something that can be pasted
        if (DataContext is FileImportViewModel vm)
        {
            // Paste availability is re-checked each time the menu opens, so the Paste item
            // reflects the current clipboard.
            await vm.RefreshCanPaste();
        }
    }
}
