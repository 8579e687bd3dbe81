using DryIoc;
using Selnemex.Settings;
using SukiUI.Dialogs;
using SukiUI.Toasts;

/// <summary>
/// The composition root: every service and view model the program resolves or injects.
/// </summary>
partial class AppBootstrapper
{
    private static IContainer CreateContainer()
    {
        var container = new Container();

        // A. Shell
        container.Register<MainWindowViewModel>(Reuse.Singleton);
        container.Register<IWindowProvider, WindowHolder>(Reuse.Singleton);
        container.Register<IDelegateInvoker, UiThreadInvoker>(Reuse.Singleton);
        container.Register<ISukiDialogManager, SukiDialogManager>(Reuse.Singleton);
        container.Register<ISukiToastManager, SukiToastManager>(Reuse.Singleton);
        container.Register<ILogWriter, MessagePublisher>(Reuse.Singleton);
        container.Register<IStorageBookmarks, StorageBookmarks>(Reuse.Singleton);

        // B. Licensing and dialogs
        container.Register<LicenseViewModel>(Reuse.Singleton);
        container.Register<IStateHolder, ViewStateContainer>(Reuse.Singleton);
        container.Register<IDialogService, SukiDialogService>(Reuse.Singleton);
        container.Register<IUriChecker, UriLauncher>(Reuse.Singleton);
        container.Register<DialogViewModel>();
        container.Register<PasswordDialogViewModel>();
        container.Register<LicenseViewModel2>();
        container.Register<ViewModelCloseState>();
        container.Register<PurchaseViewModel>();
        container.Register<IRemoteCaller, LicenseServerStandIn>(Reuse.Singleton);
        container.RegisterDelegate<IMessageBus>(c =>
        {
            // The product is this assembly; the licence file lives in the user's config folder.
            var assemblyName = typeof(LicensedProduct).Assembly.GetName();
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PritaRio", "license.lic");
            return new LicensedProduct((short)assemblyName.Version!.Major, (short)assemblyName.Version.Minor, filePath,
                string.Empty, assemblyName.Name!, string.Empty, assemblyName.Name!, c.Resolve<IRemoteCaller>());
        }, Reuse.Singleton);

        // C. Settings, About, updates
        container.Register<ISettingsService, JsonSettingsService>(Reuse.Singleton);
        container.Register<AppearanceViewModel>();
        container.Register<AboutViewModel>();
        container.Register<TextEditorViewModel>();
        // The manifest address and its public key (RSA XML) are settings, read when the update
        // checker is first built; the running assembly's version is compared with the manifest.
        var version = typeof(AppBootstrapper).Assembly.GetName().Version;
        container.RegisterDelegate<ITokenLoader>(r =>
        {
            var settings = r.Resolve<ISettingsService>();
            var updateSource = settings.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.UpdateManifestUrlKey()).GetAwaiter().GetResult();
            var publicKey = settings.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.UpdatePublicKeyKey()).GetAwaiter().GetResult();
            return new VersionManifestDownloader(updateSource, System.Text.Encoding.UTF8.GetBytes(publicKey ?? string.Empty), "PritaRio", version, null, VersionManifestDownloader.GetPlatformId());
        }, Reuse.Singleton);
        container.RegisterDelegate<ITokenFetcher>(r => new UpdateChecker(version, "stable", UpdateChecker.GetPlatformKey(), r.Resolve<ITokenLoader>()), Reuse.Singleton);

        // D. Image list and comparison workspace
        container.Register<IFilePicker, StoragePicker>(Reuse.Singleton);
        container.Register<IClipboardService, ClipboardService>(Reuse.Singleton);
        container.Register<ComparisonViewModel>(Reuse.Singleton);
        container.Register<ComparisonViewModel2>(Reuse.Singleton);
        container.Register<FileImportViewModel>(Reuse.Singleton);
        container.Register<IDocumentCommands, ComparePageOrchestrator>(Reuse.Singleton);
        container.Register<SourceSelectionViewModel>();
        container.Register<ITitled, AnnotationViewModel>();
        container.Register<ITitled, AnnotatedPageViewModel>();
        container.Register<ITitled, OrientationViewModel>();
        container.Register<IOwnerSource, PageViewModel>(serviceKey: ResourceMap.PrimaryKey);
        container.Register<IOwnerSource, SourceSelectionViewModel2>(serviceKey: ResourceMap.SecondaryKey);

        // E. Difference view
        // Each comparison owner gets its own settings: PageViewModel the second copy (ColorDemoView),
        // SourceSelectionViewModel2 the first (ColorSettingsControl).
        container.Register<BackgroundSettingsViewModel>();
        container.Register<PritaRio.BackgroundSettingsViewModel2>();

        // F. Transform pipeline
        container.Register<TransformEditorViewModel>();
        container.Register<MenuItemViewModel2>();
        container.Register<CropViewModel2>();
        container.Register<TransformTrimViewModel>();
        container.Register<TrimViewModel>();
        container.Register<TransformViewModel>();
        container.Register<TransformViewModel2>();
        container.Register<CanvasSizeViewModel>();
        container.Register<PaddingViewModel>();
        container.Register<PaddingSettingsViewModel>();
        container.Register<ColorTransformViewModel>();
        container.Register<TransformRoiViewModel>();
        container.Register<Transform, ImageCropViewModel>();
        container.Register<Transform, CropViewModel>();
        container.Register<Transform, TrimmedImageViewModel>();
        container.Register<Transform, ImageEditorViewModel2>();
        container.Register<Transform, ImageEditorViewModel>();
        container.Register<Transform, ImagePreviewViewModel>();
        container.Register<Transform, ImageEditorViewModel3>();
        container.Register<Transform, ImageResizeViewModel>();
        container.Register<Transform, PaddingViewModel2>();
        container.Register<Transform, PageViewModel2>();
        container.Register<Transform, ColorScaleViewModel>();
        container.Register<Transform, LutViewModel>();
        container.Register<Transform, SourceImageViewModel>();
        container.Register<Transform, ProcessImageViewModel>();
        container.Register<Transform, ProcessingViewModel>();

        // G. Annotations and the viewer action bar
        container.Register<ImageItemViewModel2>();

        // H. Export
        container.Register<CommandViewModel>();

        // I. Folder similarity search
        container.Register<SearchViewModel>(Reuse.Singleton);
        container.Register<ClusterListViewModel>();
        container.Register<ImageItemViewModel3>();

        return container;
    }

    /// <summary>
    /// The update check runs on the main view model, which holds the update checker and reports
    /// the result.
    /// </summary>
    public LicenseViewModel UpdateService()
    {
        return ResolveRootModel();
    }
}
