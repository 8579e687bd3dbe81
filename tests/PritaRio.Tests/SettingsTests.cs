/*
 * Tests settings persistence, window geometry, the About box and localisation against the
 * container and host ShellApplication already holds, not a fresh container. The first three tests
 * change settings, save them, and then initialise a second view model, restart the host or reopen
 * the main window to check that the values come back. Saving happens asynchronously, for window
 * geometry after the window closes, so PumpUntil keeps running dispatcher jobs until the stored
 * value appears. The last test opens the About view and its third-party notices dialog.
 */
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
    /// <summary>
    /// The container held by ShellApplication, the same one the running app resolves from.
    /// </summary>
    private static IContainer Container => ShellApplication.GetContainer();

    /// <summary>
    /// Works like WaitUntil in the image list tests but has no final assert, so it also serves as a
    /// plain wait: PumpUntil(() =&gt; false, 20) runs 20 rounds, about 200 ms.
    /// </summary>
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
        // Starting the host again reads the saved theme and applies it over the Light theme set
        // just before.
        await ShellApplication.GetAppHost().StartAsync();
        Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);

        // Going back to the first theme in the same session applies it too.
        settings.SelectedAppTheme = ThemeVariant.Light;
        await settings.SaveSelectedThemeAsync();
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);

        // Leaves the saved theme at Default for whatever reads the settings next.
        settings.SelectedAppTheme = ThemeVariant.Default;
        await settings.SaveSelectedThemeAsync();
    }

    [AvaloniaFact]
    public async Task Canvas_colours_and_the_update_toggle_survive_a_restart()
    {
        // canvasKey is used below both as an application resource key and in the check after the
        // restart.
        var canvasKey = EmbeddedStrings.Lookup(-628551969);
        var settings = Container.Resolve<AppearanceViewModel>();
        await settings.InitializeAsync();
        settings.CanvasBackground1 = Colors.Coral;
        settings.AutoCheckForUpdates = false;
        await settings.SaveAllSettingsAsync();

        // Overwritten so the later check proves the restart put the saved colour back, rather than
        // the old resource value staying in place.
        Application.Current!.Resources[canvasKey] = Colors.Transparent;
        // A second view model, initialised from the saved settings, plays the next start.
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
        // Each call opens a new MainWindow whose view model is built from the host's existing
        // context, settings service and managers.
        MainWindow Start()
        {
            var window = new MainWindow { DataContext = new MainWindowViewModel(first.MainContext, settingsService, first.SukiDialogManager, first.SukiToastManager) };
            window.Show();
            return window;
        }

        // A first run whose window is only moved: its size is still unset.
        await settingsService.WriteSettingAsync<double?>(MessageStrings.WindowHeightKey(), null, null, null);
        await settingsService.WriteSettingAsync<double?>(MessageStrings.WindowWidthKey(), null, null, null);
        var window = Start();
        window.Position = new PixelPoint(140, 70);
        window.Close();
        // Geometry is written when the window closes. The test waits until the stored left edge
        // reads 140, then pumps 20 more rounds so the rest of the write can finish before the next
        // start.
        await PumpUntil(() => settingsService.ReadEffectiveSettingValueOrFallbackAsync<int?>(MessageStrings.WindowLeftKey()).Result == 140);
        await PumpUntil(() => false, 20);

        // The next start reopens there; its size, once set, is kept too.
        var reopened = Start();
        // The position is polled because the reopened window may not be placed yet when Show
        // returns.
        await PumpUntil(() => reopened.Position.X == 140);
        Assert.Equal(new PixelPoint(140, 70), reopened.Position);
        reopened.Width = 900;
        reopened.Height = 640;
        reopened.Close();
        // Waits for the new width to be stored, then pumps again before the third start.
        await PumpUntil(() => settingsService.ReadEffectiveSettingValueOrFallbackAsync<double?>(MessageStrings.WindowWidthKey()).Result == 900);
        await PumpUntil(() => false, 20);

        var third = Start();
        await PumpUntil(() => third.Width == 900);
        Assert.Equal(900, third.Width);
        Assert.Equal(640, third.Height);
        third.Close();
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
        // The version is cut to three parts, such as 1.2.3, and followed by a space and the
        // translated community licence text.
        Assert.Contains(typeof(AboutViewModel).Assembly.GetName().Version!.ToString(3) + " " + LocalizationManager.GetDefaultInstance().Translate("license_community"), texts);
        Assert.Contains(texts, t => t != null && t.StartsWith("systemDescription_Linux "));

        // Not awaited. The test waits for the dialog to appear instead and dismisses it below.
        _ = about.ShowThirdPartyLicensesCommand.ExecuteAsync(null);
        var dialogs = (SukiDialogManager)Container.Resolve<ISukiDialogManager>();
        // Polls until the active dialog's content is the text editor holding the notices.
        await PumpUntil(() => dialogs.ActiveDialog?.ViewModel is DialogViewModel { Content: TextEditorViewModel });
        var notices = (TextEditorViewModel)((DialogViewModel)dialogs.ActiveDialog!.ViewModel!).Content;
        Assert.Contains("Avalonia", notices.Text);
        dialogs.DismissDialog();
        window.Close();
    }
}
