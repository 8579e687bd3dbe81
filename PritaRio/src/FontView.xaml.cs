/*
 * Avalonia user control whose constructor only builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

internal sealed partial class FontView : UserControl
{
    public FontView()
    {
        InitializeComponent();
    }
}
