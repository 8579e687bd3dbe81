/*
 * Avalonia user control; its constructor only loads the visual tree declared in its XAML.
 */
using Avalonia.Controls;

internal sealed partial class SliderPanel : UserControl
{
    public SliderPanel()
    {
        InitializeComponent();
    }
}
