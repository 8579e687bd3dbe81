/*
 * Avalonia user control whose constructor builds its markup-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;

internal sealed partial class ColorSettingsControl : UserControl
{
    public ColorSettingsControl()
    {
        InitializeComponent(true);
    }
}
