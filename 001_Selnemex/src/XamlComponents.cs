using Avalonia.Controls;
using Avalonia.Markup.Xaml;

// InitializeComponent of the views with an x:Class. Avalonia's name generator cannot write classes of the
// global namespace, so the build turns it off and these load each view's XAML and find its named controls.

partial class AboutView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class AnnotationView
{
    internal ActionBar PreviewControl;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        PreviewControl = scope?.Find<ActionBar>("PreviewControl");
    }
}

partial class ColorDemoView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ColorSettingsControl { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ConnectorEditor { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ControlPanelView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class DashboardView
{
    internal Avalonia.Controls.Expander LeftExpander;
    internal Avalonia.Controls.Expander MiddleExpander;
    internal Avalonia.Controls.Expander RightExpander;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        LeftExpander = scope?.Find<Avalonia.Controls.Expander>("LeftExpander");
        MiddleExpander = scope?.Find<Avalonia.Controls.Expander>("MiddleExpander");
        RightExpander = scope?.Find<Avalonia.Controls.Expander>("RightExpander");
    }
}

partial class FontView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class ImageComparisonControl
{
    internal ImageSelectionControl LeftImage;
    internal ImageSelectionControl RightImage;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        LeftImage = scope?.Find<ImageSelectionControl>("LeftImage");
        RightImage = scope?.Find<ImageSelectionControl>("RightImage");
    }
}

partial class ImageView
{
    internal ImageComparer2 previewImage;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        previewImage = scope?.Find<ImageComparer2>("previewImage");
    }
}

partial class ItemListView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class LoadingView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class LogView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainView
{
    internal Avalonia.Controls.Expander PanelExpander;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        PanelExpander = scope?.Find<Avalonia.Controls.Expander>("PanelExpander");
    }
}

partial class MainView2
{
    internal Avalonia.Controls.Expander PrimaryExpander;
    internal Avalonia.Controls.Expander SecondaryExpander;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        PrimaryExpander = scope?.Find<Avalonia.Controls.Expander>("PrimaryExpander");
        SecondaryExpander = scope?.Find<Avalonia.Controls.Expander>("SecondaryExpander");
    }
}

partial class MainView3 { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MainView4
{
    internal ActionBar PrimaryHost;
    internal ActionBar SecondaryHost;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        PrimaryHost = scope?.Find<ActionBar>("PrimaryHost");
        SecondaryHost = scope?.Find<ActionBar>("SecondaryHost");
    }
}

partial class MainWindow { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class MessageDialogView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class NumericInputPanel { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class OptionsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class RootComponentView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsPage { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SettingsView2
{
    internal Avalonia.Controls.TextBlock TitleText;
    internal Avalonia.Controls.TextBlock ThemeHeaderText;
    internal Avalonia.Controls.TextBlock CanvasBackgroundHeaderText;
    internal Avalonia.Controls.Button ResetCanvasBackgroundsButton;
    internal Avalonia.Controls.TextBlock UpdatesHeaderText;
    internal Avalonia.Controls.CheckBox AutoCheckForUpdatesCheckBox;
    internal Avalonia.Controls.Button CheckNowButton;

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

partial class SliderIconView
{
    internal RevealImageControl previewControl;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        previewControl = scope?.Find<RevealImageControl>("previewControl");
    }
}

partial class SliderPanel { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class SourceSelector { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class TrimSettingsView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }

partial class UnitValuesControl
{
    internal ImageSelectionControl Preview;

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
        var scope = this.FindNameScope();
        Preview = scope?.Find<ImageSelectionControl>("Preview");
    }
}

partial class UpgradeNoticeView { public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); } }
