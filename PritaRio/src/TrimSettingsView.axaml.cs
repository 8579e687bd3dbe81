/*
 * Code-behind for a user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

internal sealed partial class TrimSettingsView : UserControl
{
    public TrimSettingsView()
    {
        InitializeComponent();
    }
}
