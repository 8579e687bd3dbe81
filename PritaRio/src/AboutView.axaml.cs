using Avalonia.Controls;

/// <summary>Panel that shows the trial and licensing options.</summary>
internal sealed partial class AboutView : UserControl
{
    /// <summary>Builds the panel chrome.</summary>
    public AboutView()
    {
        // Loads the XAML markup: the three trial-state panels and their command bindings.
        InitializeComponent();
    }
}
