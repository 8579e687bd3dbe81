/*
 * Holds one application-wide AppBootstrapper, created in the static constructor, and exposes it
 * and its DryIoc container through static accessors. Initialize loads the XAML and then merges
 * resource dictionaries and styles that are built in code. Once the framework is ready, a window
 * or a single view is created with the bootstrapper's resolved config service as its data context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

using DryIoc;

public sealed class ShellApplication : Application
{
    private static AppBootstrapper _appHost;

    /// <summary>
    /// Runs before any static member is used, so GetAppHost and GetContainer never see an unset
    /// host.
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
        // The XAML is loaded first, and the code-built dictionaries and styles are added after it.
        AvaloniaXamlLoader.Load(this);

        // The control themes, icon sizes, canvas colours and control styles built in code.
        var serviceProvider = XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
        Resources.MergedDictionaries.Add(XamlNamespaceProviders.CreateTsResources(serviceProvider));
        Resources.MergedDictionaries.Add(XamlNamespaceProviders.CreateAdwResources(serviceProvider));
        Resources.MergedDictionaries.Add(XamlNamespaceProviders.CreateExpanderResources(serviceProvider));
        Resources.MergedDictionaries.Add(XamlNamespaceProviders.CreateColorResources(serviceProvider));
        Resources.MergedDictionaries.Add(XamlNamespaceProviders.CreateDoubleResources(serviceProvider));
        Styles.Add(XamlNamespaceProviders.CreateStyles(serviceProvider));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Desktop lifetimes get a MainWindow and single-view lifetimes a MainView3; any other
        // lifetime gets neither.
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
