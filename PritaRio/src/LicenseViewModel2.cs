/*
 * Backs the license dialog: it exposes the current license kind and activation state, and offers
 * commands to buy online, start a trial, load a license file, visit the site, close the window or
 * exit. The trial and license-file commands go through the same message bus, cast to IItemLoader,
 * IRequestHandler or IDocumentSource, then reload and read back the stored license before trusting
 * the result. When a command changes the state, it broadcasts a LayoutPair through
 * WeakReferenceMessenger and calls CloseCallbackAsync. Failures are caught inside each command and
 * shown with the dialog service rather than thrown.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// ViewModel do okna dialogowego zarządzania licencją (prezentacja stanu, zakup, wygaśnięcie, aktywacja).
/// </summary>
internal sealed partial class LicenseViewModel2
    : ObservableModel, IAsyncLoader {
    /// <summary>
    /// All four services are required; the constructor throws ArgumentNullException for any null
    /// one.
    /// </summary>
    private readonly IUriChecker _uriChecker;
    private readonly IDialogService _dialogService;
    private readonly IFilePicker _filePicker;
    private readonly IMessageBus _messageBus;

    /// <summary>
    /// Set by the host of the dialog; every command here calls it with a null argument, and a null
    /// callback means closing does nothing.
    /// </summary>
    [ObservableProperty]
    private Func<object?, Task>? _closeCallbackAsync;

    [ObservableProperty]
    private object? _result;

    /// <summary>
    /// Changing the kind or the state raises change notifications for the three derived trial
    /// flags, so views bound to them refresh without extra code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrialActive))]
    [NotifyPropertyChangedFor(nameof(IsTrialExpired))]
    [NotifyPropertyChangedFor(nameof(IsTrialAvailable))]
    private LicenseType _currentLicenseKind = LicenseType.None;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrialActive))]
    [NotifyPropertyChangedFor(nameof(IsTrialExpired))]
    [NotifyPropertyChangedFor(nameof(IsTrialAvailable))]
    private ActivationState _currentLicenseState = ActivationState.Unknown;

    [ObservableProperty]
    private DateTimeOffset? _trialExpirationDate;

    /// <summary>
    /// Set to true only for the duration of StartTrialAsync and reset in its finally block, even
    /// when an exception is thrown.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The description strings get values only through OnTrialExpirationDateChanged, which the
    /// constructor calls once so they are never left unset.
    /// </summary>
    [ObservableProperty]
    private string _trialActiveDescription;

    [ObservableProperty]
    private string _trialExpiredDescription;

    /// <summary>
    /// Tworzy ViewModel okna licencjonowania.
    /// </summary>
    /// <param name="uriChecker">Usługa otwierająca adresy witryny w przeglądarce.</param>
    /// <param name="dialogService">Usługa komunikatów okna globalnego.</param>
    /// <param name="filePicker">Usługa okna dialogowego wyboru pliku.</param>
    /// <param name="messageBus">Usługa obsługująca żądania licencyjne.</param>
    public LicenseViewModel2(
        IUriChecker uriChecker,
        IDialogService dialogService,
        IFilePicker filePicker,
        IMessageBus messageBus) {
        _uriChecker = uriChecker ?? throw new ArgumentNullException(nameof(uriChecker));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _messageBus = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        // The generated property setter only runs the partial hook when the value changes, so it
        // is called by hand here; since the date starts as null, the missing-date texts are
        // loaded.
        OnTrialExpirationDateChanged(null, TrialExpirationDate);
    }

    /// <summary>
    /// Ustawia opisy trialu na podstawie opcjonalnej daty wygaśnięcia okresu próbnego.
    /// </summary>
    /// <param name="oldValue">Poprzednia data wygaśnięcia okresu próbnego (nieużywana).</param>
    /// <param name="newValue">Bieżąca data wygaśnięcia okresu próbnego lub wartość pusta.</param>
    partial void OnTrialExpirationDateChanged(DateTimeOffset? oldValue, DateTimeOffset? newValue) {
        // With a date, both texts are formatted with that date as the argument; without one, fixed
        // translated texts are used instead.
        if (newValue.HasValue) {
            TrialActiveDescription = LocalizationManager.GetDefaultInstance().Format(K.TrialActiveDescription, new object[] { newValue.Value });
            TrialExpiredDescription = LocalizationManager.GetDefaultInstance().Format(K.TrialExpiredDescription, new object[] { newValue.Value });
        } else {
            TrialActiveDescription = LocalizationManager.GetDefaultInstance().Translate(K.TrialActiveMissingDateDescription);
            TrialExpiredDescription = LocalizationManager.GetDefaultInstance().Translate(K.TrialExpiredMissingDateDescription);
        }
    }

    /// <summary>
    /// Trial jest bieżącą licencją i nadal obowiązuje.
    /// </summary>
    public bool IsTrialActive => CurrentLicenseKind == LicenseType.Trial && CurrentLicenseState == ActivationState.Active;

    /// <summary>
    /// Trial jest bieżącą licencją, ale jego okres próbny minął.
    /// </summary>
    public bool IsTrialExpired => CurrentLicenseKind == LicenseType.Trial && CurrentLicenseState == ActivationState.Expired;

    /// <summary>
    /// Aktualna licencja pozwala uruchomić okres próbny, bo nie ma w niej dostępnego trialu.
    /// </summary>
    public bool IsTrialAvailable => CurrentLicenseKind == LicenseType.None || CurrentLicenseState == ActivationState.Unknown;

    /// <summary>
    /// Otwiera stronę zakupu w przeglądarce.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task BuyOnlineAsync() {
        // Any failure while opening the page is logged and shown as an unexpected-error dialog
        // with the exception message, so the command never throws.
        try {
            Uri uri = new("https://www.vendor.example/buy");
            await _uriChecker.CheckUriAsync(uri, false);
        } catch (Exception ex) {
            Log.Error(ex, "Błąd podczas otwierania strony sprzedaży módu.");
            await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().GetOrDefault(K.Licensing, null), LocalizationManager.GetDefaultInstance().GetOrDefault(K.UnexpectedError, null), ex.Message, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    /// <summary>
    /// Uruchamia plan próbny przez usługę licencji, a następnie zamyka okno.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task StartTrialAsync() {
        IsBusy = true;
        bool started = false;
        IRequestContext? trialResult = null;

        try {
            // If the bus does not implement IItemLoader, trialResult stays null and the flow ends
            // at the "trial cannot start" dialog below.
            if (_messageBus is IItemLoader itemLoader) {
                trialResult = await itemLoader.LoadItem(null, default);

                // Success and Unchanged both count as accepted; the stored license is then
                // reloaded and read back, so the check below works on what was actually stored.
                if ((trialResult.GetStatus() == RequestStatus.Success || trialResult.GetStatus() == RequestStatus.Unchanged) && _messageBus is IDocumentSource documentSource) {
                    await documentSource.ReloadAsync(default);
                    LicenseInfo? currentLicense = await documentSource.LoadAsync(default);

                    // The trial is saved only if the read-back license is valid, of type Trial and
                    // has an expiration date later than now; a trial that expired a minute ago
                    // leaves started false.
                    if (currentLicense != null && currentLicense.IsValid() && currentLicense.GetLicenseType() == LicenseType.Trial && currentLicense.GetExpirationDate() is { } expirationDate && expirationDate > DateTimeOffset.UtcNow) {
                        started = await itemLoader.SaveItem(currentLicense, default);
                    }

                    if (started) {
                        // The null-forgiving operator holds because started can only be true after
                        // the non-null check above.
                        TrialExpirationDate = currentLicense!.GetExpirationDate();
                    }
                }
            }

            // On success the state becomes Trial/Active, other listeners get the new pair, and the
            // window is asked to close before returning.
            if(started) {
                CurrentLicenseKind = LicenseType.Trial;
                CurrentLicenseState = ActivationState.Active;
                WeakReferenceMessenger.Default.Send(new LayoutPair(CurrentLicenseKind, CurrentLicenseState));
                CloseCallbackAsync?.Invoke(null);
                return;
            }

            // A ProcessingException in the load result is treated as an already used trial: the
            // state becomes Trial/Expired and is broadcast, with no error dialog and the window
            // left open.
            if (trialResult?.GetException() is ProcessingException) {
                CurrentLicenseKind = LicenseType.Trial;
                CurrentLicenseState = ActivationState.Expired;
                WeakReferenceMessenger.Default.Send(new LayoutPair(CurrentLicenseKind, CurrentLicenseState));
                return;
            }

            // Reached when the bus lacks the needed interfaces, the status is neither Success nor
            // Unchanged, or the license check or save failed.
            await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().Translate(K.Licensing), LocalizationManager.GetDefaultInstance().Translate(K.TrialCannotStart), null, DialogIcon.None, DialogButton.Ok, false);
        } catch (Exception ex) {
            Log.Error(ex, "Błąd podczas uruchamiania okresu próbnego.");
            await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().Translate(K.Licensing), LocalizationManager.GetDefaultInstance().Translate(K.TrialCannotStart), ex.Message, DialogIcon.None, DialogButton.Ok, false);
        } finally {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Zamyka okno zarządzania licencją.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task CloseAsync() {
        // When no callback is set, a completed task is awaited so the command still finishes
        // normally.
        await (CloseCallbackAsync?.Invoke(null) ?? Task.CompletedTask);
    }

    /// <summary>
    /// Kontynuuje okres próbny, zamykając okno zarządzania licencją.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task ContinueTrialAsync() {
        // Does the same as CloseAsync; the trial state is left unchanged.
        await (CloseCallbackAsync?.Invoke(null) ?? Task.CompletedTask);
    }

    /// <summary>
    /// Zamyka aplikację z poziomu okna licencjonowania.
    /// </summary>
    [RelayCommand]
    public void ExitApplication() {
        // Closing the application depends on whichever recipient is registered for NoOpMarker on
        // the default messenger.
        WeakReferenceMessenger.Default.Send(new NoOpMarker());
    }

    /// <summary>
    /// Wczytuje wskazany przez użytkownika plik licencji i aktywuje licencję pełną.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task EnterLicenseAsync() {
        try {
            // The picker offers two filters, each with a translated label and one pattern
            // constant.
            IReadOnlyList<FilePickerFileType> fileTypes = new List<FilePickerFileType> {
                new(LocalizationManager.GetDefaultInstance().Translate(K.LicenseFileType)) { Patterns = new List<string> { K.LicenseFilePattern }.AsReadOnly() },
                new(LocalizationManager.GetDefaultInstance().Translate(K.AlternativeLicenseFileType)) { Patterns = new List<string> { K.AlternativeLicenseFilePattern }.AsReadOnly() }
            }.AsReadOnly();
            IReadOnlyList<IStorageFile>? files = await _filePicker.OpenFilesAsync(null, LocalizationManager.GetDefaultInstance().Translate(K.SelectLicenseFile), fileTypes, false);
            IStorageFile? file = files?.FirstOrDefault();

            // Cancelling the picker, or getting an empty or null list, ends the command quietly
            // with no dialog.
            if (file == null) {
                return;
            }

            string licenseText;
            // The whole file is read as text and passed unchanged to the request handler.
            using (Stream stream = await file.OpenReadAsync())
            using (StreamReader reader = new(stream)) {
                licenseText = await reader.ReadToEndAsync();
            }

            bool activated = false;

            // If the bus does not implement IRequestHandler, activated stays false and the failure
            // dialog is shown.
            if (_messageBus is IRequestHandler requestHandler) {
                IRequestContext response = await requestHandler.HandleAsync(licenseText, default);

                if ((response.GetStatus() == RequestStatus.Success || response.GetStatus() == RequestStatus.Unchanged) && _messageBus is IDocumentSource documentSource) {
                    await documentSource.ReloadAsync(default);
                    LicenseInfo? license = await documentSource.LoadAsync(default);

                    // Only a valid Perpetual or Subscription license counts; it must have no
                    // expiration date or one in the future, so a subscription that expired
                    // yesterday is rejected and a Trial file never activates.
                    activated = license != null
                        && license.IsValid()
                        && (license.GetLicenseType() == LicenseType.Perpetual || license.GetLicenseType() == LicenseType.Subscription)
                        && (license.GetExpirationDate() is not { } expiresAt || expiresAt > DateTimeOffset.UtcNow);

                    // The kind is taken from the license itself, so the broadcast pair below
                    // carries Perpetual or Subscription as read.
                    if (activated) {
                        CurrentLicenseKind = license!.GetLicenseType();
                        CurrentLicenseState = ActivationState.Active;
                    }
                }
            }

            if (activated) {
                WeakReferenceMessenger.Default.Send(new LayoutPair(CurrentLicenseKind, CurrentLicenseState));
                // The window is asked to close before the confirmation dialog is awaited, and the
                // callback's task is not awaited here.
                CloseCallbackAsync?.Invoke(null);
                await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivatedTitle), LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivatedMessage), LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivatedDetails), DialogIcon.None, DialogButton.Close, false);
            } else {
                await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().Translate(K.Licensing), LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivationFailed), LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivationFailedDetails), DialogIcon.None, DialogButton.Ok, false);
            }
        } catch (Exception ex) {
            // Unlike the other commands, exceptions here are not logged; the exception message is
            // only shown as the details of the activation-failed dialog.
            await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().Translate(K.Licensing), LocalizationManager.GetDefaultInstance().Translate(K.LicenseActivationFailed), ex.Message, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    /// <summary>
    /// Otwiera stronę główną PritaRio w przeglądarce.
    /// </summary>
    /// <returns>Zadanie reprezentujące operację.</returns>
    [RelayCommand]
    public async Task VisitSiteAsync() {
        // Same handling as BuyOnlineAsync: failures are logged and shown as an unexpected-error
        // dialog, never rethrown.
        try {
            Uri uri = new("https://www.vendor.example/");
            await _uriChecker.CheckUriAsync(uri, false);
        } catch (Exception ex) {
            Log.Error(ex, "Błąd podczas otwierania strony PritaRio.");
            await _dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().GetOrDefault(K.Licensing, null), LocalizationManager.GetDefaultInstance().GetOrDefault(K.UnexpectedError, null), ex.Message, DialogIcon.None, DialogButton.Ok, false);
        }
    }
}
