/*
 * Holds the application's license state for the UI and opens the license-related dialogs.
 * InitializeAsync reads the stored license record through the licensing provider and turns it into
 * a license type and an activation state. It passes these to the state tracker and broadcasts them
 * as a LayoutPair message. The same message is handled here, so a state change sent from anywhere
 * is mirrored in these properties and the trial banner. Three other message types are routed to
 * the pro-feature prompt, online purchase and upgrade dialog, and commands open the about,
 * settings, purchase and license-file dialogs through the dialog service.
 */
#region Using Directives
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using Serilog;
using Selnemex.Settings;
#endregion

internal sealed partial class LicenseViewModel : ObservableModel
{
    // Properties.
    [ObservableProperty]
    private ComparisonViewModel _workspaceContext;

    /// <summary>
    /// Backing field for CurrentLicenseKind. It is written only through that property's setter, so
    /// IsPro change notifications are never skipped.
    /// </summary>
    protected LicenseType licenseKind;

    /// <summary>
    /// Backing field for CurrentLicenseState, written only through its setter for the same reason.
    /// </summary>
    protected ActivationState licenseState;

    /// <summary>
    /// Backing field for ShowTrialBanner.
    /// </summary>
    protected bool trialBannerVisible;

    /// <summary>
    /// Backing field for TrialExpirationDateUtc. ReadLicenseAsync sets it only when the stored
    /// record is a trial.
    /// </summary>
    protected DateTimeOffset? trialExpirationUtc;

    /// <summary>
    /// The constructor sets these services. All but environmentInfo and navigationService are
    /// null-checked, so those two may hold null.
    /// </summary>
    protected readonly Lazy<IContainer> containerLazy;
    protected readonly IUriChecker networkProbe;
    protected readonly IDialogService dialogService;
    protected readonly IFilePicker filePicker;
    protected readonly IStorageBookmarks clockService;
    protected readonly IMessageBus licensingProvider;
    protected readonly IStateHolder licenseStateTracker;
    protected readonly ILogWriter appCache;
    protected readonly ISettingsService settingsService;
    protected readonly ITokenFetcher environmentInfo;
    protected readonly IWindowProvider navigationService;
    /// <summary>
    /// Each command calls its factory once to get the view model for the dialog it shows.
    /// </summary>
    protected readonly Func<AboutViewModel> userFactory;
    protected readonly Func<LicenseViewModel2> licenseRecordFactory;
    protected readonly Func<AppearanceViewModel> purchaseRequestFactory;
    protected readonly Func<ViewModelCloseState> dialogModelFactory;

    /// <summary>
    /// Public view of the license kind. The setter returns without notifying when the value is
    /// equal; otherwise it raises changing and changed events for both this property and IsPro,
    /// because IsPro reads it.
    /// </summary>
    public LicenseType CurrentLicenseKind
    {
        get => licenseKind;
        set
        {
            if (EqualityComparer<LicenseType>.Default.Equals(licenseKind, value))
            {
                return;
            }

            OnPropertyChanging();
            OnPropertyChanging(nameof(IsPro));
            licenseKind = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsPro));
        }
    }

    /// <summary>
    /// Same pattern as CurrentLicenseKind: an equal value is ignored, and a new value notifies both
    /// this property and IsPro.
    /// </summary>
    public ActivationState CurrentLicenseState
    {
        get => licenseState;
        set
        {
            if (EqualityComparer<ActivationState>.Default.Equals(licenseState, value))
            {
                return;
            }

            OnPropertyChanging();
            OnPropertyChanging(nameof(IsPro));
            licenseState = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsPro));
        }
    }

    /// <summary>
    /// Shown by InitializeAsync when no license kind is set, and recomputed on every LayoutPair
    /// message.
    /// </summary>
    public bool ShowTrialBanner
    {
        get => trialBannerVisible;
        set
        {
            if (EqualityComparer<bool>.Default.Equals(trialBannerVisible, value))
            {
                return;
            }

            OnPropertyChanging();
            trialBannerVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Passed to the license record dialog by SaveLicenseRecordAsync.
    /// </summary>
    public DateTimeOffset? TrialExpirationDateUtc
    {
        get => trialExpirationUtc;
        set
        {
            if (EqualityComparer<DateTimeOffset?>.Default.Equals(trialExpirationUtc, value))
            {
                return;
            }

            OnPropertyChanging();
            trialExpirationUtc = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True only when the kind is not the default value and the state is Active. For example, a
    /// Perpetual license in the Expired state gives false.
    /// </summary>
    public bool IsPro => CurrentLicenseKind != default && CurrentLicenseState == ActivationState.Active;

    // Constructors.
    public LicenseViewModel(
        Lazy<IContainer> containerLazy,
        ComparisonViewModel workspaceContext,
        IUriChecker networkProbe,
        IDialogService dialogService,
        IFilePicker filePicker,
        IStorageBookmarks clockService,
        IMessageBus licensingProvider,
        IStateHolder licenseStateTracker,
        ILogWriter appCache,
        ISettingsService settingsService,
        ITokenFetcher environmentInfo,
        IWindowProvider navigationService,
        Func<AboutViewModel> userFactory,
        Func<LicenseViewModel2> licenseRecordFactory,
        Func<AppearanceViewModel> purchaseRequestFactory,
        Func<ViewModelCloseState> dialogModelFactory)
    {
        // Every dependency except environmentInfo and navigationService throws
        // ArgumentNullException when null.
        this.containerLazy = containerLazy ?? throw new ArgumentNullException(nameof(containerLazy));
        WorkspaceContext = workspaceContext ?? throw new ArgumentNullException(nameof(workspaceContext));
        this.networkProbe = networkProbe ?? throw new ArgumentNullException(nameof(networkProbe));
        this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        this.filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        this.clockService = clockService ?? throw new ArgumentNullException(nameof(clockService));
        this.licensingProvider = licensingProvider ?? throw new ArgumentNullException(nameof(licensingProvider));
        this.licenseStateTracker = licenseStateTracker ?? throw new ArgumentNullException(nameof(licenseStateTracker));
        this.appCache = appCache ?? throw new ArgumentNullException(nameof(appCache));
        this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        this.environmentInfo = environmentInfo;
        this.navigationService = navigationService;
        this.userFactory = userFactory ?? throw new ArgumentNullException(nameof(userFactory));
        this.licenseRecordFactory = licenseRecordFactory ?? throw new ArgumentNullException(nameof(licenseRecordFactory));
        this.purchaseRequestFactory = purchaseRequestFactory ?? throw new ArgumentNullException(nameof(purchaseRequestFactory));
        this.dialogModelFactory = dialogModelFactory ?? throw new ArgumentNullException(nameof(dialogModelFactory));

        // In the Avalonia designer, message registration is skipped so design-time instances do
        // not subscribe to the messenger.
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        // Registration happens in the constructor, so messages are handled even before
        // InitializeAsync runs.
        RegisterMessages();
    }

    /// <summary>
    /// Loads the license, publishes it, then runs the command-line check and the settings check in
    /// that order.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Load failures inside ReadLicenseAsync are swallowed and produce Unknown/Unknown.
            // This try block catches anything else that is thrown.
            var (licenseType, activationState) = await ReadLicenseAsync(default);

            CurrentLicenseKind = licenseType;
            CurrentLicenseState = activationState;
            // The tracker is updated after both properties, so it receives the pair as applied
            // here.
            licenseStateTracker.SetStates(CurrentLicenseKind, CurrentLicenseState);

            // Only the kind is checked here. The LayoutPair handler also shows the banner for any
            // state that is not Active.
            if (CurrentLicenseKind == default)
            {
                ShowTrialBanner = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading the license ends the process with exit code 0.
            Log.Error(ex, "Unable to load license state. Exiting.");
            Environment.Exit(0);
            return;
        }

        // The messenger also delivers this message to this instance. The handler registered in
        // RegisterMessages therefore re-applies the state and recomputes the banner, including the
        // check for a non-Active state.
        WeakReferenceMessenger.Default.Send(new LayoutPair(CurrentLicenseKind, CurrentLicenseState));

        // Awaited one after the other; the settings check starts only when the command-line check
        // is done.
        await CheckCommandLineAsync();
        await CheckSettingsAsync();
    }

    private void RegisterMessages()
    {
        // Captures this rather than using recipient, so every state broadcast updates these
        // properties and the shared tracker.
        WeakReferenceMessenger.Default.Register<LayoutPair>(this, (recipient, message) =>
        {
            CurrentLicenseKind = message.GetPrimary();
            CurrentLicenseState = message.GetSecondary();
            licenseStateTracker.SetStates(CurrentLicenseKind, CurrentLicenseState);

            // For example, a Perpetual license that is Expired shows the banner; Perpetual with
            // Active hides it.
            ShowTrialBanner = CurrentLicenseKind == default ||
                              CurrentLicenseState != ActivationState.Active;
        });

        // TypeIdentity opens the pro-feature prompt, EmptyRecord starts the online purchase, and
        // ValueRecord opens the upgrade dialog.
        WeakReferenceMessenger.Default.Register<TypeIdentity>(this, OnProFeatureRequested);
        WeakReferenceMessenger.Default.Register<EmptyRecord>(this, OnPurchaseRequested);
        WeakReferenceMessenger.Default.Register<ValueRecord>(this, OnUpgradeRequested);
    }

    [RelayCommand]
    public async Task ShowAboutAsync()
    {
        // The about view model is initialized before it is shown.
        var aboutViewModel = userFactory();
        await aboutViewModel.InitializeAsync();

        var closeButton = new CommandEntry();
        // The header is a localized string and the tag is a fixed string, so code can identify the
        // button independently of the display language.
        closeButton.SetHeader(LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528667), null));
        closeButton.SetTag(EmbeddedStrings.Lookup(-628528866));

        // The close button fills the fifth argument; ShowSettingsAsync also uses the third
        // argument for its save button.
        await dialogService.ShowAsync(aboutViewModel, null, null, null, closeButton, false, null);
    }

    private async Task CheckCommandLineAsync()
    {
        try
        {
            // Skip(1) drops the executable path, so only the first real argument is tested; the
            // method returns when it is missing or whitespace.
            if (string.IsNullOrWhiteSpace(Environment.GetCommandLineArgs().Skip(1).Take(1).FirstOrDefault()))
            {
                return;
            }
        }
        catch (Exception exception)
        {
            // An exception while reading the arguments is shown to the user with its message
            // instead of being rethrown.
            await dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528856), null),
                exception.Message,
                null,
                DialogIcon.None,
                DialogButton.Ok,
                false);
        }
    }

    [RelayCommand]
    public async Task ShowProFeatureAsync()
    {
        // Yes/No prompt; only a Yes answer opens the license record dialog.
        var result = await dialogService.ChooseAsync(
            LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628530847), null),
            LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628530559), null),
            LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628530517), null),
            DialogIcon.Question,
            DialogButton.YesNo,
            false);

        if (result == DialogResult.Yes)
        {
            await SaveLicenseRecordAsync(default);
        }
    }

    /// <summary>
    /// Classifies the stored record. Perpetual or Subscription become Active or Expired; a trial
    /// becomes Active or Expired depending on its time window and a save; anything else stays
    /// Unknown/Unknown.
    /// </summary>
    public async Task<(LicenseType, ActivationState)> ReadLicenseAsync(CancellationToken cancellationToken)
    {
        var licenseType = LicenseType.Unknown;
        var activationState = ActivationState.Unknown;
        LicenseInfo? record = null;
        // The cast is outside the try block, so a provider without IDocumentSource throws to the
        // caller; in InitializeAsync that ends the process.
        var documentSource = (IDocumentSource)licensingProvider;

        try
        {
            // Closes and then loads the document. Any error is swallowed and leaves the record
            // null, which yields Unknown/Unknown.
            await documentSource.CloseAsync(default);
            record = await documentSource.LoadAsync(default);
        }
        catch (Exception)
        {
        }

        // Paid means Perpetual or Subscription; trials are handled separately below.
        var isPaidLicense = record is not null &&
                            (record.GetLicenseType() == LicenseType.Perpetual ||
                             record.GetLicenseType() == LicenseType.Subscription);

        if (isPaidLicense)
        {
            licenseType = record!.GetLicenseType();
            var expirationDate = record.GetExpirationDate();
            // Active needs a valid record plus either no expiration or one in the future. A
            // subscription that expired yesterday gives Expired; a perpetual license with no date
            // gives Active.
            activationState = record.IsValid() && (!expirationDate.HasValue || expirationDate > DateTimeOffset.UtcNow)
                ? ActivationState.Active
                : ActivationState.Expired;
        }

        if (!isPaidLicense && record is not null && record.GetLicenseType() == LicenseType.Trial)
        {
            // Trials must be saved through IItemLoader. Without it the error is logged and the
            // process exits.
            var itemLoader = licensingProvider as IItemLoader;
            if (itemLoader is null)
            {
                Log.Error(EmbeddedStrings.Lookup(-628530909));
                Environment.Exit(0);
            }

            // The save result is one condition for the trial's Active state.
            var isSaved = await itemLoader!.SaveItem(record, default);
            licenseType = LicenseType.Trial;

            var expirationDate = record.GetExpirationDate();
            var now = DateTimeOffset.UtcNow;
            // The expiration must lie in the future and less than 180 days away. A trial ending in
            // 30 days counts as running; one ending in 200 days gives Expired.
            var isTrialRunning = record.IsValid() &&
                                 expirationDate.HasValue &&
                                 expirationDate > now &&
                                 expirationDate - now < TimeSpan.FromDays(180);

            activationState = isTrialRunning && isSaved ? ActivationState.Active : ActivationState.Expired;
            // Stored even for an expired trial, so the license dialog can show the date.
            TrialExpirationDateUtc = record.GetExpirationDate();
        }

        // A null record, or one of another type, returns (Unknown, Unknown).
        return (licenseType, activationState);
    }

    public async Task SaveLicenseRecordAsync(CancellationToken cancellationToken)
    {
        // Copies the current kind, state and trial date into the dialog's view model before
        // showing it.
        var viewModel = licenseRecordFactory();
        viewModel.CurrentLicenseKind = CurrentLicenseKind;
        viewModel.CurrentLicenseState = CurrentLicenseState;
        viewModel.TrialExpirationDate = TrialExpirationDateUtc;

        await dialogService.ShowAsync(viewModel, null, null, null, null, false, null);
    }

    [RelayCommand]
    public async Task ShowPurchaseAsync()
    {
        // The upgrade notice lists the purchase items; buying one comes back as EmptyRecord.
        var upgradeNotice = dialogModelFactory();
        // The notice is prepared before it is shown.
        await upgradeNotice.NotifyAsync();
        await dialogService.ShowAsync(upgradeNotice, null, null, null, null, false, null);
    }

    [RelayCommand]
    public async Task ShowUpgradeAsync()
    {
        await SaveLicenseRecordAsync(default);
    }

    [RelayCommand]
    public async Task BuyOnlineAsync()
    {
        try
        {
            // Passes the embedded URI to the network probe. A failure is logged and shown with the
            // exception message.
            await networkProbe.CheckUriAsync(new Uri(EmbeddedStrings.Lookup(-628527726)), false);
        }
        catch (Exception exception)
        {
            Log.Error(exception, EmbeddedStrings.Lookup(-628527686));
            await dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528856), null),
                LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528830), null),
                exception.Message,
                DialogIcon.None,
                DialogButton.Ok,
                false);
        }
    }

    [RelayCommand]
    public async Task EnterLicenseAsync()
    {
        try
        {
            // Two file-type filters; the picker allows a single file.
            var fileTypes = new List<FilePickerFileType>
            {
                new(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527674)))
                {
                    Patterns = new List<string> { EmbeddedStrings.Lookup(-628527622) }.AsReadOnly()
                },
                new(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528287)))
                {
                    Patterns = new List<string> { EmbeddedStrings.Lookup(-628527975) }.AsReadOnly()
                }
            }.AsReadOnly();

            var files = await filePicker.OpenFilesAsync(
                null,
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527634)),
                fileTypes,
                false);

            // Cancelling the picker leaves files null or empty, and the method returns silently.
            var file = files?.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            string content;
            // Reads the whole file as text and hands it unchanged to the request handler.
            using (var stream = await file.OpenReadAsync())
            using (var reader = new StreamReader(stream))
            {
                content = await reader.ReadToEndAsync();
            }

            var isActivated = false;

            // If the provider has no IRequestHandler, isActivated stays false and the failure
            // dialog is shown.
            if (licensingProvider is IRequestHandler requestHandler)
            {
                var response = await requestHandler.HandleAsync(content, default);
                var status = response.GetStatus();

                // Both Success and Unchanged re-load the record, so entering the same license
                // again can still report activation.
                if ((status == RequestStatus.Success || status == RequestStatus.Unchanged) &&
                    licensingProvider is IDocumentSource documentSource)
                {
                    var record = await documentSource.LoadAsync(default);
                    var expirationDate = record?.GetExpirationDate();

                    // Same rule as for paid licenses in ReadLicenseAsync: valid, Perpetual or
                    // Subscription, and not past its expiration.
                    isActivated = record is not null &&
                                  record.IsValid() &&
                                  (record.GetLicenseType() == LicenseType.Perpetual ||
                                   record.GetLicenseType() == LicenseType.Subscription) &&
                                  (!expirationDate.HasValue || expirationDate > DateTimeOffset.UtcNow);

                    // The properties are updated even when activation fails. For example, a valid
                    // Trial record sets the kind to Trial and the state to Active, yet the failure
                    // dialog still appears.
                    CurrentLicenseKind = record?.GetLicenseType() ?? default;
                    CurrentLicenseState = record is not null && record.IsValid()
                        ? ActivationState.Active
                        : ActivationState.Unknown;
                }
            }

            if (isActivated)
            {
                // The broadcast also reaches this instance's handler, which updates the tracker
                // and the banner.
                WeakReferenceMessenger.Default.Send(new LayoutPair(CurrentLicenseKind, CurrentLicenseState));
                await dialogService.ChooseAsync(
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527867)),
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527825)),
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527757)),
                    DialogIcon.None,
                    DialogButton.Close,
                    false);
            }
            else
            {
                // Shown when there was no handler, the status was not accepted, or the record did
                // not qualify.
                await dialogService.ChooseAsync(
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527458)),
                    LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527427)),
                    DialogIcon.None,
                    DialogButton.Ok,
                    false);
            }
        }
        catch (Exception exception)
        {
            // Errors from the picker, the file read or the handler all end here and are shown with
            // the exception message.
            await dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527458)),
                exception.Message,
                DialogIcon.None,
                DialogButton.Ok,
                false);
        }
    }

    /// <summary>
    /// Returns an already completed task and has no side effects.
    /// </summary>
    public Task CompleteImmediately()
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    public async Task ShowSettingsAsync()
    {
        // The factory's view model is initialized before the dialog opens.
        var appearanceViewModel = purchaseRequestFactory();
        await appearanceViewModel.InitializeAsync();

        var saveButton = new CommandEntry();
        saveButton.SetHeader(LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628530486), null));
        saveButton.SetTag(EmbeddedStrings.Lookup(-628531018));

        var cancelButton = new CommandEntry();
        cancelButton.SetHeader(LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628529069), null));
        cancelButton.SetTag(EmbeddedStrings.Lookup(-628529075));

        // The closing callback saves only when the pressed button's tag matches the save tag,
        // compared case-insensitively. A null button or tag, or the cancel button, returns without
        // saving.
        await dialogService.ShowAsync(appearanceViewModel, null, saveButton, null, cancelButton, false, async (ClosingArgs args) =>
        {
            if (!string.Equals(args.GetButton()?.GetTag()?.ToString(), EmbeddedStrings.Lookup(-628531018),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Save errors are logged and reported in a dialog; they are not rethrown.
                await appearanceViewModel.SaveAllSettingsAsync();
            }
            catch (Exception exception)
            {
                Log.Error(exception, EmbeddedStrings.Lookup(-628531011));
                await dialogService.ChooseAsync(
                    LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528856), null),
                    LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628530977), null),
                    exception.Message,
                    DialogIcon.None,
                    DialogButton.Ok,
                    false);
            }
        });
    }

    /// <summary>
    /// Always reports the current version.
    /// </summary>
    public Task<bool> IsCurrentVersionAsync()
    {
        return Task.FromResult(true);
    }

    protected async Task CheckSettingsAsync()
    {
        try
        {
            // A missing setting reads as null and counts as enabled, so the automatic update check
            // is on by default.
            var isEnabled = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<bool?>(MessageStrings.AutoCheckForUpdatesKey(), null, null);
            if (isEnabled ?? true)
            {
                // The 5-second delay runs before the update check. The check itself is started
                // without being awaited, so InitializeAsync does not wait for it to finish.
                await Task.Delay(TimeSpan.FromSeconds(5));
                _ = CheckForUpdatesAsync(false, false);
            }
        }
        catch (Exception exception)
        {
            // Failures here are only logged, so InitializeAsync still completes.
            Log.Error(exception, "Failed to check for a new version of the software.");
        }
    }

    /// <summary>
    /// Messenger handlers must return void, so async void lets them await the command they trigger.
    /// </summary>
    private async void OnProFeatureRequested(object recipient, TypeIdentity message)
    {
        await ShowProFeatureAsync();
    }

    private async void OnPurchaseRequested(object recipient, EmptyRecord message)
    {
        // Triggered by an EmptyRecord message; starts the same online purchase as the BuyOnline
        // command.
        await BuyOnlineAsync();
    }

    private async void OnUpgradeRequested(object recipient, ValueRecord message)
    {
        // Triggered by a ValueRecord message; opens the same license record dialog as the upgrade
        // command.
        await ShowUpgradeAsync();
    }
}
