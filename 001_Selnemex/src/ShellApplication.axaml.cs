using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

using DryIoc;

public sealed class ShellApplication : Application
{
    private static AppBootstrapper _appHost;

    /// <summary>
    /// The static constructor creates the bootstrapper before any static member is used, so
    /// GetAppHost returns it.
    /// </summary>
    static ShellApplication()
    {
        SetAppHost(new AppBootstrapper());
    }

    internal static IContainer GetContainer()
    {
        return GetAppHost().GetContainer();
    }

    internal static AppBootstrapper GetAppHost()
    {
        return _appHost;
    }

    private static void SetAppHost(AppBootstrapper appHost)
    {
        _appHost = appHost;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Desktop lifetimes get a window and single-view lifetimes get a view. Both use the config
        // service from the app host as their DataContext.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = GetAppHost().ResolveConfigService() };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView3 { DataContext = GetAppHost().ResolveConfigService() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
