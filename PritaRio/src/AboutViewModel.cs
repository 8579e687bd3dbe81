/*
 * Backs an About dialog. The constructor checks its services, subscribes to BooleanMessage
 * broadcasts and sets Edition once from the license state. InitializeAsync, and each later
 * BooleanMessage, reloads the activation record and sets LicenseUser and RegisteredLabel, which
 * start as the anonymous and unregistered texts. SystemDescription joins an OS key, the OS
 * version, the process architecture and a license-type key. Two relay commands open a fixed
 * document URI and show the embedded third-party notices. Both send any exception to a log entry
 * and an error dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

internal sealed partial class AboutViewModel : ObservableModel {
    readonly IUriChecker _urlOpenService;
    readonly IDialogService _informationService;
    readonly IMessageBus _messageBus;
    readonly IStateHolder _licenseService;
    /// <summary>
    /// Builds a fresh editor view model each time the third-party notices are shown.
    /// </summary>
    readonly Func<TextEditorViewModel> _interopServiceFactory;

    /// <summary>
    /// The toolkit generates Edition, IsMicrosoftStore, LicenseUser and RegisteredLabel properties
    /// with change notification from these fields. The last two keep these defaults until
    /// RetrieveActivationStatusAsync runs.
    /// </summary>
    [ObservableProperty] string _edition;
    [ObservableProperty] bool _isMicrosoftStore;
    [ObservableProperty] string _licenseUser = LocalizationManager.GetDefaultInstance().Translate("dialogWindow_LicnseUserAnonymous");
    [ObservableProperty] string _registeredLabel = LocalizationManager.GetDefaultInstance().Translate("dialogWindow_LicenseUnregistered");

    public AboutViewModel(IUriChecker urlOpenService, IDialogService informationService, IMessageBus messageBus,
        IStateHolder licenseService, Func<TextEditorViewModel> interopServiceFactory) {
        // Every dependency is checked before any is stored, so a null argument throws
        // ArgumentNullException before the messenger registration below.
        _ = urlOpenService ?? throw new ArgumentNullException(nameof(urlOpenService));
        _ = informationService ?? throw new ArgumentNullException(nameof(informationService));
        _ = messageBus ?? throw new ArgumentNullException(nameof(messageBus));
        _ = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _ = interopServiceFactory ?? throw new ArgumentNullException(nameof(interopServiceFactory));

        _urlOpenService = urlOpenService;
        _informationService = informationService;
        _messageBus = messageBus;
        _licenseService = licenseService;
        _interopServiceFactory = interopServiceFactory;

        // Registration happens before the first status load. The messenger holds this recipient
        // weakly, so the view model can be collected without an unregister call.
        RegisterMessages();

        (var licenseType, var subscriptionState) = _licenseService.GetStates();
        // Shows professional only when some license type exists and the activation is Active; any
        // other activation state shows community. Edition is set only here, so later license
        // messages leave it unchanged.
        if (licenseType != LicenseType.None && subscriptionState == ActivationState.Active) {
            Edition = LocalizationManager.GetDefaultInstance().Translate("license_professional");
        } else {
            Edition = LocalizationManager.GetDefaultInstance().Translate("license_community");
        }
    }
    /// <summary>
    /// Must be awaited after construction to replace the default anonymous and unregistered labels
    /// with a stored user name.
    /// </summary>
    public async Task InitializeAsync() {
        await RetrieveActivationStatusAsync();
    }
    void RegisterMessages() {
        WeakReferenceMessenger.Default.Register<BooleanMessage>(this, OnLicenseChanged);
    }

    public string ApplicationVersion => VersionInfo.GetVersionString(false);
    public string ApplicationVersionAndEdition => VersionInfo.GetVersionString(false) + " " + Edition;
    public string CopyrightYear => "2026";
    /// <summary>
    /// Each part is appended only when non-empty, and isFirst puts a single space between parts.
    /// The license-type key is always appended, so if all three system parts are empty the result
    /// is just that key.
    /// </summary>
    public string SystemDescription {
        get {
            var sb = new StringBuilder();
            bool isFirst = true;
            string? arch = AboutViewModel.GetOperatingSystemName();
            string? os = Environment.OSVersion.VersionString;
            string? systemArch = RuntimeInformation.ProcessArchitecture.ToString();

            if (!string.IsNullOrEmpty(arch)) {
                sb.Append(isFirst ? string.Empty : " ")
                  .Append(arch);
                isFirst = false;
            }

            if (!string.IsNullOrEmpty(os)) {
                sb.Append(isFirst ? string.Empty : " ")
                  .Append(os);
                isFirst = false;
            }

            if (!string.IsNullOrEmpty(systemArch)) {
                sb.Append(isFirst ? string.Empty : " ")
                  .Append(systemArch);
                isFirst = false;
            }
            // IsMicrosoftStore decides which of the two license-type keys ends the text.
            if (IsMicrosoftStore) {
                sb.Append(isFirst ? string.Empty : " ").Append("license_rype_msStoreDescription");
                isFirst = false;
            } else {
                sb.Append(isFirst ? string.Empty : " ").Append("license_type_registeredDescription");
                isFirst = false;
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Status is loaded only when the message bus also implements IDocumentSource; otherwise name
    /// stays null and the default labels are reapplied.
    /// </summary>
    async Task RetrieveActivationStatusAsync() {
        string? name = null;
        try {
            if (_messageBus is IDocumentSource source) {
                var status = await source.LoadAsync(default);

                // A name is read only for Perpetual licenses whose additional properties contain a
                // name entry. A value that is not a string becomes null through the as cast.
                if (status.GetLicenseType() == LicenseType.Perpetual
                    && status.GetAdditionalProperties().ContainsKey("name")) {
                    name = status.GetAdditionalProperties()["name"] as string;
                }
            }
        } catch (Exception ex) {
            // Load failures are logged and swallowed, so the labels fall back to anonymous and
            // unregistered.
            Serilog.Log.Error(ex, $"Failed to retrieve license status in title bar");
        }
        if (!string.IsNullOrEmpty(name)) {
            LicenseUser = name;
            RegisteredLabel = LocalizationManager.GetDefaultInstance().Translate("dialogWindow_LicenseRegistered");
        } else {
            LicenseUser = LocalizationManager.GetDefaultInstance().Translate("dialogWindow_LicnseUserAnonymous");
            RegisteredLabel = LocalizationManager.GetDefaultInstance().Translate("dialogWindow_LicenseUnregistered");
        }
    }

    /// <summary>
    /// Returns a key string for Windows, macOS or Linux, and null on any other platform, which
    /// SystemDescription then skips.
    /// </summary>
    public static string? GetOperatingSystemName() {
        if (OperatingSystem.IsWindows()) {
            return "systemDescription_Windows";
        } else if (OperatingSystem.IsMacOS()) {
            return "systemDescription_Mac";
        } else if (OperatingSystem.IsLinux()) {
            return "systemDescription_Linux";
        }
        return null;
    }

    [RelayCommand]
    public async Task VisitSiteAsync() {
        try {
            await _urlOpenService.CheckUriAsync(new Uri("https://docs.vendor.example/pdf/pritaRio-1.3.pdf"), false);
        } catch (Exception ex) {
            // Any exception is logged and shown in an error dialog with the exception message as
            // detail. The dialog's result is discarded.
            Serilog.Log.Error(ex, "Failed to open terms of use URL");
            _ = await _informationService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().GetOrDefault("unknown_error", null),
                LocalizationManager.GetDefaultInstance().GetOrDefault("unknown_error_message", null),
                ex.Message,
                DialogIcon.Error,
                DialogButton.Ok,
                false);
        }
    }

    [RelayCommand]
    public async Task ShowThirdPartyLicensesAsync() {
        try {
            using var thirdPartyLicense = ResourceLoader.GetInstance().GetEmbeddedResourceStream("Resources", "THIRD-PARTY-NOTICES.txt", true, null);
            // A missing resource throws, so the shared catch logs it and shows the error dialog.
            if (thirdPartyLicense == null) {
                throw new Exception();
            }
            using var reader = new System.IO.StreamReader(thirdPartyLicense);
            var window = _interopServiceFactory();
            // The whole notice file is read into the editor's Text before any dialog call.
            window.Text = reader.ReadToEnd();
            _informationService.ShowDialog();
            var closeEntry = new CommandEntry();
            closeEntry.SetHeader(LocalizationManager.GetDefaultInstance().GetOrDefault("generic_Close", null));
            // The close entry carries a localized Close header and the tag close. It is passed to
            // ShowAsync together with the editor view model and a translated title.
            closeEntry.SetTag("close");
            await _informationService.ShowAsync(
                window,
                LocalizationManager.GetDefaultInstance().Translate("Third-party software notices and information"),
                null,
                null,
                closeEntry,
                false,
                null);
        } catch (Exception ex) {
            Serilog.Log.Error(ex, "Failed to show third-party licenses");
            _ = await _informationService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().GetOrDefault("unknown_error", null),
                LocalizationManager.GetDefaultInstance().GetOrDefault("unknown_error_message", null),
                ex.Message,
                DialogIcon.Error,
                DialogButton.Ok,
                false);
        }
    }

    /// <summary>
    /// The method is async void because messenger handlers return void. The message's value is
    /// ignored and only triggers a reload, and load failures are caught inside that reload.
    /// </summary>
    async void OnLicenseChanged(object recipient, BooleanMessage message) {
        await RetrieveActivationStatusAsync();
    }
}
