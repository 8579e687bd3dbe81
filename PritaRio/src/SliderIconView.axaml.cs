/*
 * Code-behind for a user control; its constructor loads the control's XAML-defined content.
 */
using Avalonia.Controls;

internal sealed partial class SliderIconView : UserControl
{
    public SliderIconView()
    {
        InitializeComponent();
    }
}
