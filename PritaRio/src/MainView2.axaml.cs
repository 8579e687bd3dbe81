/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

internal sealed partial class MainView2 : UserControl
{
    public MainView2()
    {
        InitializeComponent();
    }
}
