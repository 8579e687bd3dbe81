internal sealed partial class SettingsView : Avalonia.Controls.UserControl
{
    public SettingsView()
    {
        // Loads this control's AXAML markup, so named child controls exist afterward.
        InitializeComponent();
    }
}
