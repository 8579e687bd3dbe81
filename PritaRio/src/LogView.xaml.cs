using Avalonia.Controls;

internal sealed partial class LogView : UserControl
{
    /// <summary>
    /// Hosts a read-only text box bound to a TextEditorViewModel's Text, sized between 400 and 600
    /// pixels wide.
    /// </summary>
    public LogView()
    {
        InitializeComponent();
    }
}
