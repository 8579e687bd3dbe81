using Avalonia.Controls;

internal sealed partial class SettingsView2 : UserControl
{
    public SettingsView2()
    {
        // InitializeComponent must run first: it assigns the named fields (TitleText,
        // CheckNowButton and the rest) that every later line dereferences.
        InitializeComponent();

        Resources.Add(EmbeddedStrings.Lookup(-628525460), new ImageBinaryToBitmapConverter());

        TitleText.Classes.Add(EmbeddedStrings.Lookup(-628524019));
        BindingHelpers.ApplyTextBlockText(TitleText, ProvideTarget(EmbeddedStrings.Lookup(-628524488)));

        ThemeHeaderText.Classes.Add(EmbeddedStrings.Lookup(-628547929));
        BindingHelpers.ApplyTextBlockText(ThemeHeaderText, ProvideTarget(EmbeddedStrings.Lookup(-628525132)));

        // The three section headers share one style class key, so they render alike.
        CanvasBackgroundHeaderText.Classes.Add(EmbeddedStrings.Lookup(-628547929));
        BindingHelpers.ApplyTextBlockText(CanvasBackgroundHeaderText, ProvideTarget(EmbeddedStrings.Lookup(-628525140)));
        BindingHelpers.ApplyContent(ResetCanvasBackgroundsButton, ProvideTarget(EmbeddedStrings.Lookup(-628525108)));

        UpdatesHeaderText.Classes.Add(EmbeddedStrings.Lookup(-628547929));
        BindingHelpers.ApplyTextBlockText(UpdatesHeaderText, ProvideTarget(EmbeddedStrings.Lookup(-628525081)));
        BindingHelpers.ApplyContent(AutoCheckForUpdatesCheckBox, ProvideTarget(EmbeddedStrings.Lookup(-628525282)));
        BindingHelpers.ApplyContent(CheckNowButton, ProvideTarget(EmbeddedStrings.Lookup(-628525254)));
    }

    /// <summary>
    /// Resolves a lookup key into a text binding value; passing null as the service provider means
    /// no target context is supplied.
    /// </summary>
    private static object ProvideTarget(string key)
    {
        return new TargetBindingExtension(key).ProvideValue(null);
    }
}
