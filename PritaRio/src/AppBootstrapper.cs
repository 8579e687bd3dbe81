/*
 * Builds one DryIoc container when the bootstrapper is constructed and keeps it for the object's
 * lifetime. Callers reach the shared instance through GetInstance. StartAsync resolves the
 * appearance view model from that container and awaits its initialization. The Resolve and Get
 * helpers hand out view models and the SukiUI dialog and toast managers from the same container.
 */
using DryIoc;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using System;
using System.Threading.Tasks;

sealed partial class AppBootstrapper
{
    IContainer container;
    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first calls to GetInstance still build
    /// only one bootstrapper and one container.
    /// </summary>
    static readonly Lazy<AppBootstrapper> instance = new Lazy<AppBootstrapper>(() => new AppBootstrapper());

    public AppBootstrapper()
    {
        SetContainer(CreateContainer());
    }

    /// <summary>
    /// Does not return until the appearance view model's InitializeAsync completes.
    /// </summary>
    public async Task StartAsync()
    {
        var appearance = GetContainer().Resolve<AppearanceViewModel>();
        await appearance.InitializeAsync();
    }

    public IContainer GetContainer()
    {
        return container;
    }

    protected void SetContainer(IContainer value)
    {
        container = value;
    }

    public static AppBootstrapper GetInstance()
    {
        return instance.Value;
    }

    public LicenseViewModel ResolveRootModel()
    {
        return GetContainer().Resolve<LicenseViewModel>();
    }

    public MainWindowViewModel ResolveConfigService()
    {
        return GetContainer().Resolve<MainWindowViewModel>();
    }

    public ISukiDialogManager ResolveDialogManager()
    {
        return GetContainer().Resolve<ISukiDialogManager>();
    }

    public ISukiToastManager GetToastManager()
    {
        return GetContainer().Resolve<ISukiToastManager>();
    }
}
