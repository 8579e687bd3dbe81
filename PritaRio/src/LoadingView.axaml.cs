/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SukiUI.Controls;

internal sealed partial class LoadingView : Avalonia.Controls.UserControl
{
    public LoadingView()
    {
        InitializeComponent();
    }
}
