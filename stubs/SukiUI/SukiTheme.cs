// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Internal;
using SukiUI.MessageBox;
using SukiUI.Models;
using SukiUI.Toasts;

namespace SukiUI;

/// <summary>
/// The app's theme: Avalonia's Fluent theme, the control themes of the stand-in's controls and the
/// Suki* resources (text, background and card brushes for light and dark, primary/accent colours).
/// Use it as <c>&lt;suki:SukiTheme /&gt;</c> in Application.Styles.
/// </summary>
public class SukiTheme : Styles
{
    private static readonly Color DefaultPrimary = Color.FromRgb(0x3D, 0x6F, 0xD8);
    private static readonly Color DefaultAccent = Color.FromRgb(0xD5, 0x78, 0x53);

    private static SukiTheme? _instance;

    public SukiTheme()
    {
        // The most recently created theme (normally the one in Application.Styles) is the shared one.
        _instance = this;

        Add(new FluentTheme());
        // The stand-in's templates draw Material icons, whose control theme lives in these styles.
        Add(new Material.Icons.Avalonia.MaterialIconStyles(null));

        Resources.ThemeDictionaries[ThemeVariant.Light] = CreateVariant(dark: false);
        Resources.ThemeDictionaries[ThemeVariant.Dark] = CreateVariant(dark: true);
        WriteColors(Resources, DefaultPrimary, DefaultAccent);

        Resources[typeof(SukiWindow)] = SukiWindow.CreateTheme();
        Resources[typeof(GlassCard)] = GlassCard.CreateTheme();
        Resources[typeof(InfoBar)] = InfoBar.CreateTheme();
        Resources[typeof(SukiDialogHost)] = SukiDialogHost.CreateTheme();
        Resources[typeof(SukiToastHost)] = SukiToastHost.CreateTheme();
        Resources[typeof(SukiMessageBoxHost)] = SukiMessageBoxHost.CreateTheme();

        AddButtonStyles();
    }

    /// <summary>The shared theme instance; one is created when none exists yet.</summary>
    public static SukiTheme GetInstance() => _instance ?? new SukiTheme();

    /// <summary>Accepts a colour theme; the stand-in keeps no list of themes, <see cref="ChangeColorTheme"/> applies one.</summary>
    public void AddColorTheme(SukiColorTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
    }

    /// <summary>
    /// Applies the theme's colours: the Suki primary/accent resources and Fluent's SystemAccentColor
    /// family are written to Application.Current.Resources (to this theme's resources when there is no
    /// application), so every DynamicResource that uses them updates.
    /// </summary>
    public void ChangeColorTheme(SukiColorTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        IResourceDictionary target = Application.Current?.Resources ?? Resources;
        WriteColors(target, theme.Primary, theme.Accent);
    }

    private static void WriteColors(IResourceDictionary target, Color primary, Color accent)
    {
        target[Res.PrimaryColor] = primary;
        target[Res.AccentColor] = accent;
        target[Res.PrimaryBrush] = new SolidColorBrush(primary);

        target["SystemAccentColor"] = primary;
        target["SystemAccentColorLight1"] = Mix(primary, Colors.White, 0.15);
        target["SystemAccentColorLight2"] = Mix(primary, Colors.White, 0.30);
        target["SystemAccentColorLight3"] = Mix(primary, Colors.White, 0.45);
        target["SystemAccentColorDark1"] = Mix(primary, Colors.Black, 0.15);
        target["SystemAccentColorDark2"] = Mix(primary, Colors.Black, 0.30);
        target["SystemAccentColorDark3"] = Mix(primary, Colors.Black, 0.45);
    }

    private static Color Mix(Color from, Color to, double amount)
    {
        byte Lerp(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(from.A, Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));
    }

    private static ResourceDictionary CreateVariant(bool dark)
    {
        SolidColorBrush B(uint argb) => new(Color.FromUInt32(argb));
        return dark
            ? new ResourceDictionary
            {
                [Res.Text] = B(0xFFEDEDF2),
                [Res.Background] = B(0xFF1C1C23),
                [Res.CardBackground] = B(0x26FFFFFF),
                [Res.OpaqueCardBackground] = B(0xFF2A2A33),
                [Res.BorderBrush] = B(0x30FFFFFF),
                [Res.DialogOverlay] = B(0x99000000),
            }
            : new ResourceDictionary
            {
                [Res.Text] = B(0xFF1F1F26),
                [Res.Background] = B(0xFFF2F2F6),
                [Res.CardBackground] = B(0x9EFFFFFF),
                [Res.OpaqueCardBackground] = B(0xFFFFFFFF),
                [Res.BorderBrush] = B(0x26000000),
                [Res.DialogOverlay] = B(0x66000000),
            };
    }

    /// <summary>Button classes the app and the toasts use: Flat, Rounded, Basic, WindowControlsButton.</summary>
    private void AddButtonStyles()
    {
        var flat = new Style(x => x.OfType<Button>().Class("Flat"));
        flat.Setters.Add(new Setter(TemplatedControlBackground, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(Res.PrimaryBrush)));
        flat.Setters.Add(new Setter(TemplatedControlForeground, Brushes.White));
        Add(flat);

        var rounded = new Style(x => x.OfType<Button>().Class("Rounded"));
        rounded.Setters.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new CornerRadius(16)));
        Add(rounded);

        var basic = new Style(x => x.OfType<Button>().Class("Basic"));
        basic.Setters.Add(new Setter(TemplatedControlBackground, Brushes.Transparent));
        basic.Setters.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        Add(basic);

        var windowControls = new Style(x => x.OfType<Button>().Class("WindowControlsButton"));
        windowControls.Setters.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(6)));
        windowControls.Setters.Add(new Setter(Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center));
        Add(windowControls);
    }

    private static AvaloniaProperty TemplatedControlBackground => Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
    private static AvaloniaProperty TemplatedControlForeground => Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
}
