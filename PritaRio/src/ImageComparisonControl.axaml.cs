/*
 * Builds an Avalonia user control from its XAML markup and caps its size at 1200 wide by 600 high.
 */
using Avalonia.Controls;

internal sealed partial class ImageComparisonControl : UserControl
{
    public ImageComparisonControl()
    {
        InitializeComponent();
        MaxHeight = 600;
        MaxWidth = 1200;
    }
}
