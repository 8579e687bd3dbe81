/*
 * Opens the main window the way the desktop lifetime does and checks that, with no licence, the
 * trial banner is visible and pro is off.
 */
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Main_window_opens_unlicensed_with_the_trial_banner()
    {
        // As ShellApplication does for the desktop lifetime.
        var window = new MainWindow { DataContext = ShellApplication.GetAppHost().ResolveConfigService() };
        window.Show();

        var license = ((MainWindowViewModel)window.DataContext!).MainContext;
        // The banner flag is set asynchronously after startup, so the loop pumps UI jobs for up to
        // about 30 seconds.
        for (var i = 0; i < 3000 && !license.ShowTrialBanner; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(license.ShowTrialBanner);
        Assert.False(license.IsPro);
        var banner = window.GetVisualDescendants().OfType<SukiUI.Controls.InfoBar>().Single();
        Assert.True(banner.IsEffectivelyVisible);
        window.Close();
    }
}
