using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using DryIoc;
using Selnemex.Settings;
using SukiUI.Dialogs;
using Xunit;

/// <summary>
/// Settings, window geometry, About box and localisation, through the container the program builds.
/// </summary>
public class SettingsTests
{
    private static IContainer Container => ShellApplication.GetContainer();

    private static async Task PumpUntil(Func<bool> done, int rounds = 3000)
    {
        for (var i = 0; i < rounds && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task Theme_is_applied_on_save_and_restored_at_the_next_start()
    {
        var settings = Container.Resolve<AppearanceViewModel>();
        await settings.InitializeAsync();
        settings.SelectedAppTheme = ThemeVariant.Dark;
        await settings.SaveAllSettingsAsync();
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);

        // A new start begins with the default theme; the host restores the saved one.
        Application.Current.RequestedThemeVariant = ThemeVariant.Light;
        await ShellApplication.GetAppHost().StartAsync();
        Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);

        settings.SelectedAppTheme = ThemeVariant.Default;
        await settings.SaveSelectedThemeAsync();
    }

    [AvaloniaFact]
    public async Task Canvas_colours_and_the_update_toggle_survive_a_restart()
    {
        var canvasKey = EmbeddedStrings.Lookup(-628551969);
        var settings = Container.Resolve<AppearanceViewModel>();
        await settings.InitializeAsync();
        settings.CanvasBackground1 = Colors.Coral;
        settings.AutoCheckForUpdates = false;
        await settings.SaveAllSettingsAsync();

        Application.Current!.Resources[canvasKey] = Colors.Transparent;
        var restarted = Container.Resolve<AppearanceViewModel>();
        await restarted.InitializeAsync();

        Assert.Equal(Colors.Coral, restarted.CanvasBackground1);
        Assert.Equal(Colors.Coral, Application.Current.FindResource(canvasKey));
        Assert.False(restarted.AutoCheckForUpdates);
    }

    [AvaloniaFact]
    public async Task Window_reopens_where_it_was_closed()
    {
        var settingsService = Container.Resolve<ISettingsService>();
        var first = ShellApplication.GetAppHost().ResolveConfigService();
        var window = new MainWindow { DataContext = first };
        window.Show();
        window.Position = new PixelPoint(140, 70);
        window.Width = 900;
        window.Height = 640;
        window.Close();
        await PumpUntil(() => settingsService.ReadEffectiveSettingValueOrFallbackAsync<double?>(MessageStrings.Text09()).Result == 900);
        await PumpUntil(() => false, 20);

        // The next start: a new view model over the same settings.
        var next = new MainWindowViewModel(first.MainContext, settingsService, first.SukiDialogManager, first.SukiToastManager);
        var reopened = new MainWindow { DataContext = next };
        reopened.Show();
        await PumpUntil(() => reopened.Position.X == 140);

        Assert.Equal(new PixelPoint(140, 70), reopened.Position);
        Assert.Equal(900, reopened.Width);
        Assert.Equal(640, reopened.Height);
        reopened.Close();
    }

    [AvaloniaFact]
    public async Task About_box_shows_version_system_edition_and_the_third_party_notices()
    {
        var window = new MainWindow { DataContext = ShellApplication.GetAppHost().ResolveConfigService() };
        window.Show();
        var about = Container.Resolve<AboutViewModel>();
        await about.InitializeAsync();

        var view = new ViewLocator().Build(about)!;
        var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(typeof(AboutViewModel).Assembly.GetName().Version!.ToString(3) + " " + LocalizationManager.GetDefaultInstance().Translate("license_community"), texts);
        Assert.Contains(texts, t => t != null && t.StartsWith("systemDescription_Linux "));

        _ = about.ShowThirdPartyLicensesCommand.ExecuteAsync(null);
        var dialogs = (SukiDialogManager)Container.Resolve<ISukiDialogManager>();
        await PumpUntil(() => dialogs.ActiveDialog?.ViewModel is DialogViewModel { Content: TextEditorViewModel });
        var notices = (TextEditorViewModel)((DialogViewModel)dialogs.ActiveDialog!.ViewModel!).Content;
        Assert.Contains("Avalonia", notices.Text);
        dialogs.DismissDialog();
        window.Close();
    }

    [AvaloniaFact]
    public void TargetBinding_shows_the_fallback_for_keys_from_code_and_from_markup()
    {
        var localizer = LocalizationManager.GetDefaultInstance();

        // From code, with no service provider.
        var settingsView = new SettingsView2();
        Assert.Equal(localizer.Translate(EmbeddedStrings.Lookup(-628524488)), settingsView.FindControl<TextBlock>("TitleText")!.Text);

        // From markup, with a key that holds a space and so is no binding path.
        var items = new MainView2().GetLogicalDescendants().OfType<ComboBoxItem>().Select(i => i.Content).ToList();
        Assert.Contains(localizer.Translate("HexEditor_Group changed"), items);
    }
}
