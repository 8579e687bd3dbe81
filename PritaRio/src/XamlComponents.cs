/*
 * Gives each listed view an InitializeComponent that loads its XAML through AvaloniaXamlLoader
 * unless loadXaml is false. MainView and SettingsView2 then also fill internal fields by looking
 * their named controls up in the view's name scope. The lookups come after the load, because the
 * load is what builds the named controls into that scope. Every field stays null until
 * InitializeComponent has run, so code that reads the fields has to run after it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

// InitializeComponent of the views with an x:Class. Avalonia's name generator cannot write classes of the
// global namespace, so the build turns it off and these load each view's XAML and find its named controls.

partial class AboutView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class AnnotationView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ColorDemoView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ColorSettingsControl { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ConnectorEditor { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ControlPanelView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class DashboardView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class FontView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ImageComparisonControl { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ImageView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ItemListView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class LoadingView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class LogView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainView
{
    /// <summary>
    /// Stays null when the view has no name scope, and is set only by InitializeComponent.
    /// </summary>
    internal Avalonia.Controls.Expander PanelExpander;

    /// <summary>
    /// With loadXaml false the XAML is not loaded but the lookup still runs, so PanelExpander is
    /// found only when the control is already in the view's name scope.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        PanelExpander = scope?.Find<Avalonia.Controls.Expander>("PanelExpander");
    }
}

partial class MainView2 { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainView3 { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainView4 { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainWindow { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MessageDialogView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class NumericInputPanel { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class OptionsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class RootComponentView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsPage { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsView2
{
    /// <summary>
    /// Each field takes the control registered in the name scope under a name equal to the field
    /// name, asked for with the type declared here.
    /// </summary>
    internal Avalonia.Controls.TextBlock TitleText;
    internal Avalonia.Controls.TextBlock ThemeHeaderText;
    internal Avalonia.Controls.TextBlock CanvasBackgroundHeaderText;
    internal Avalonia.Controls.Button ResetCanvasBackgroundsButton;
    internal Avalonia.Controls.TextBlock UpdatesHeaderText;
    internal Avalonia.Controls.CheckBox AutoCheckForUpdatesCheckBox;
    internal Avalonia.Controls.Button CheckNowButton;

    /// <summary>
    /// All seven lookups share one FindNameScope call. A null scope makes the ?. operator leave
    /// every field null instead of throwing, and each field is assigned even when its name is not
    /// found.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        TitleText = scope?.Find<Avalonia.Controls.TextBlock>("TitleText");
        ThemeHeaderText = scope?.Find<Avalonia.Controls.TextBlock>("ThemeHeaderText");
        CanvasBackgroundHeaderText = scope?.Find<Avalonia.Controls.TextBlock>("CanvasBackgroundHeaderText");
        ResetCanvasBackgroundsButton = scope?.Find<Avalonia.Controls.Button>("ResetCanvasBackgroundsButton");
        UpdatesHeaderText = scope?.Find<Avalonia.Controls.TextBlock>("UpdatesHeaderText");
        AutoCheckForUpdatesCheckBox = scope?.Find<Avalonia.Controls.CheckBox>("AutoCheckForUpdatesCheckBox");
        CheckNowButton = scope?.Find<Avalonia.Controls.Button>("CheckNowButton");
    }
}

partial class SliderIconView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SliderPanel { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SourceSelector { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class TrimSettingsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class UnitValuesControl { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class UpgradeNoticeView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }
