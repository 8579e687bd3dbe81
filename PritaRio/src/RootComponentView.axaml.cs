/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Svg.Skia;

internal sealed partial class RootComponentView : UserControl
{
    public RootComponentView()
    {
        InitializeComponent();
    }
}
