/*
 * Code-behind for an Avalonia user control that only loads its markup.
 */
using Avalonia.Controls;

internal sealed partial class ImageView : UserControl
{
    public ImageView()
    {
        InitializeComponent();
    }
}
