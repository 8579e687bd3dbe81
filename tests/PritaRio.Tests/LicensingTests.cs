/*
 * Headless UI tests drive the licensing flow through the running application: they show the main
 * window, trigger gated actions or licence commands, and check which dialogs and message boxes
 * appear and what licence state results. A class-level window handler answers every message box
 * with one chosen button and records the box, so it must be created before the action that opens a
 * box. Fakes stand in for URI launching, file picking and the stored licence record, while `Until`
 * pumps the UI dispatcher between polls. The application container and
 * `WeakReferenceMessenger.Default` are shared across tests, so view models must be kept from
 * reacting to other tests' messages.
 */
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using SukiUI.Dialogs;
using SukiUI.MessageBox;
using Xunit;

public class LicensingTests
{
    /// <summary>
    /// Resolved through the running application on each access, unlike the stored-record theory,
    /// which builds its own container.
    /// </summary>
    static IContainer Container => ShellApplication.GetContainer();

    static MainWindow ShowMainWindow()
    {
        // The window is shown so that its visual tree exists for `GetVisualDescendants` and so
        // that dialogs have a host.
        var window = new MainWindow { DataContext = ShellApplication.GetAppHost().ResolveConfigService() };
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task Pro_gated_action_shows_the_Pro_prompt_and_Yes_opens_the_licence_dialog()
    {
        var window = ShowMainWindow();
        // Registered before the message is sent, so the prompt box is caught and answered with
        // "Yes".
        var boxes = new MessageBoxes("Yes");

        // In this test, sending this message is what starts the gated action; the Yes answer then
        // leads to the licence dialog.
        WeakReferenceMessenger.Default.Send(new TypeIdentity());

        var dialogs = Container.Resolve<ISukiDialogManager>();
        await Until(() => (dialogs.ActiveDialog?.ViewModel as DialogViewModel)?.Content is LicenseViewModel2);
        // Disposed before the assertions, so `Single` sees only the prompt and any later box stays
        // unanswered.
        boxes.Dispose();
        var prompt = Assert.Single(boxes.Opened);
        Assert.Equal(SukiMessageBoxButtons.YesNo, prompt.ActionButtonsPreset);
        Assert.Equal(SukiMessageBoxIcons.Question, prompt.IconPreset);
        Assert.Contains(window.GetVisualDescendants(), v => v is AboutView);

        // The active dialog wraps its content in a `DialogViewModel`, so the licence view model is
        // reached through that wrapper's `Content`.
        var licence = (LicenseViewModel2)((DialogViewModel)dialogs.ActiveDialog!.ViewModel!).Content;
        Assert.True(licence.IsTrialAvailable);
        // Continuing the trial must close the dialog, leaving no active dialog.
        await licence.ContinueTrialCommand.ExecuteAsync(null);
        Assert.Null(dialogs.ActiveDialog);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_trial_and_a_licence_file_end_in_the_refusal_message()
    {
        var window = ShowMainWindow();
        var licence = NewLicenceDialog(new Uris());
        // Both commands below end in a box that is answered "OK"; the headers are compared in
        // opening order.
        using var boxes = new MessageBoxes("OK");

        await licence.StartTrialCommand.ExecuteAsync(null);
        await licence.EnterLicenseCommand.ExecuteAsync(null);

        var messages = LocalizationManager.GetDefaultInstance();
        Assert.Equal(new object[] { messages.Translate(K.TrialCannotStart), messages.Translate(K.LicenseActivationFailed) },
            boxes.Opened.Select(b => b.Header));
        // Although the picked file's text names a perpetual type, the licence state stays
        // `None`/`Unknown`.
        Assert.Equal((LicenseType.None, ActivationState.Unknown), (licence.CurrentLicenseKind, licence.CurrentLicenseState));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Retry_in_a_retry_box_comes_back_as_the_choice()
    {
        var window = ShowMainWindow();
        using var boxes = new MessageBoxes("Retry");

        // The box offers Retry and Cancel, and the click on "Retry" must map back to
        // `DialogResult.Retry`.
        var choice = await Container.Resolve<IDialogService>().ChooseAsync("t", "h", null, DialogIcon.Warning, DialogButton.RetryCancel, false);

        Assert.Equal(DialogResult.Retry, choice);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Buy_and_visit_site_hand_their_address_to_the_uri_launcher()
    {
        var uris = new Uris();
        var licence = NewLicenceDialog(uris);

        await licence.BuyOnlineCommand.ExecuteAsync(null);
        await licence.VisitSiteCommand.ExecuteAsync(null);

        // Two distinct URIs show that each command passed its own address to the launcher.
        Assert.Equal(2, uris.Opened.Distinct().Count());
    }

    [AvaloniaFact]
    public async Task Exit_in_the_licence_dialog_closes_the_main_window()
    {
        var window = ShowMainWindow();

        // No `window.Close()` follows, because the command itself closes the window.
        NewLicenceDialog(new Uris()).ExitApplicationCommand.Execute(null);

        // The window saves its settings before it closes.
        await Until(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Purchase_shows_the_upgrade_notice_whose_item_goes_to_the_purchase_page()
    {
        var window = ShowMainWindow();
        var dialogs = Container.Resolve<ISukiDialogManager>();
        using var boxes = new MessageBoxes("OK");

        // Not awaited yet, because the command finishes only once the notice is closed; the task
        // is awaited after `CloseCommand`.
        var shown = Container.Resolve<LicenseViewModel>().ShowPurchaseCommand.ExecuteAsync(null);
        await Until(() => window.GetVisualDescendants().OfType<UpgradeNoticeView>().Any());
        var notice = (ViewModelCloseState)((DialogViewModel)dialogs.ActiveDialog!.ViewModel!).Content;

        // The purchase address is a hidden string, so opening it ends in the code's error message.
        await Assert.Single(notice.IapItems).BuyCommand.ExecuteAsync(null);
        // Exactly one box is expected, and it is answered "OK".
        await Until(() => boxes.Opened.Count == 1);

        await notice.CloseCommand.ExecuteAsync(null);
        await shown;
        Assert.Null(dialogs.ActiveDialog);
        window.Close();
    }

    /// <summary>
    /// Worked rows: a trial expiring in 30 days is Active, in 200 days it is Expired, and it is
    /// also Expired when saving fails; a subscription that expired a day ago is Expired; no record
    /// at all gives Unknown/Unknown.
    /// </summary>
    [AvaloniaTheory]
    [InlineData((int)LicenseType.Perpetual, null, true, (int)LicenseType.Perpetual, (int)ActivationState.Active)]
    [InlineData((int)LicenseType.Subscription, -1, true, (int)LicenseType.Subscription, (int)ActivationState.Expired)]
    [InlineData((int)LicenseType.Trial, 30, true, (int)LicenseType.Trial, (int)ActivationState.Active)]
    [InlineData((int)LicenseType.Trial, 200, true, (int)LicenseType.Trial, (int)ActivationState.Expired)]
    [InlineData((int)LicenseType.Trial, 30, false, (int)LicenseType.Trial, (int)ActivationState.Expired)]
    [InlineData(null, null, true, (int)LicenseType.Unknown, (int)ActivationState.Unknown)]
    public async Task Stored_licence_record_decides_the_licence_state(int? type, int? expiresInDays, bool saves, int kind, int state)
    {
        // A fresh container, so the fake record replaces the `IMessageBus` registration only here
        // and not in the shared application container.
        var container = new AppBootstrapper().GetContainer();
        container.RegisterInstance<IMessageBus>(new StoredLicence((LicenseType?)type, expiresInDays, saves));
        var licensing = container.Resolve<LicenseViewModel>();
        // Stops this instance from reacting to messages that other tests send on the shared
        // messenger.
        WeakReferenceMessenger.Default.UnregisterAll(licensing);

        Assert.Equal(((LicenseType)kind, (ActivationState)state), await licensing.ReadLicenseAsync(default));
    }

    static LicenseViewModel2 NewLicenceDialog(Uris uris) =>
        new(uris, Container.Resolve<IDialogService>(), new LicenceFilePicker(), Container.Resolve<IMessageBus>());

    /// <summary>
    /// Polls up to 3000 times with a 10 ms delay, about 30 s, and runs the queued dispatcher jobs
    /// on each pass so posted clicks and UI updates happen; the final assertion fails the test if
    /// the condition never held.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 3000 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(done());
    }

    /// <summary>Answers every message box that opens with the given button.</summary>
    sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// Boxes in the order they opened.
        /// </summary>
        public readonly List<SukiMessageBoxHost> Opened = [];
        readonly IDisposable watch;

        /// <summary>
        /// The class handler fires for every window that opens; windows whose content is not a
        /// message box are ignored.
        /// </summary>
        public MessageBoxes(string button) =>
            watch = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
            {
                if (window.Content is not SukiMessageBoxHost box) return;
                Opened.Add(box);
                // Deferred at Background priority so the click runs after work already queued for
                // the opening box; `First` throws if no button's content equals the given text.
                Dispatcher.UIThread.Post(() => box.GetVisualDescendants().OfType<Button>()
                    .First(b => Equals(b.Content, button)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), DispatcherPriority.Background);
            });

        public void Dispose() => watch.Dispose();
    }

    sealed class Uris : IUriChecker
    {
        public readonly List<Uri> Opened = [];

        /// <summary>
        /// Records every URI and reports success without opening anything.
        /// </summary>
        public Task<bool> CheckUriAsync(Uri uri, bool force)
        {
            Opened.Add(uri);
            return Task.FromResult(true);
        }
    }

    /// <summary>Picks a licence file the user made.</summary>
    sealed class LicenceFilePicker : IFilePicker
    {
        /// <summary>
        /// Ignores all arguments and returns a single proxy file.
        /// </summary>
        public Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(IStorageFolder startLocation, string title, IReadOnlyList<FilePickerFileType> fileTypes, bool allowMultiple) =>
            Task.FromResult<IReadOnlyList<IStorageFile>>([DispatchProxy.Create<IStorageFile, MadeFile>()]);

        public Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync(IStorageFolder startLocation, string title, bool allowMultiple) => throw new NotSupportedException();

        public Task<IStorageFile> SaveFileAsync(IStorageFolder startLocation, string title, string suggestedFileName, IReadOnlyList<FilePickerFileType> fileTypes, bool showOverwritePrompt) => throw new NotSupportedException();
    }

    public class MadeFile : DispatchProxy
    {
        /// <summary>
        /// Only `OpenReadAsync` is answered, with two text lines; every other member of the proxied
        /// file returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(IStorageFile.OpenReadAsync)
            ? Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes("Licensee: me\nType: Perpetual\n")))
            : null;
    }

    /// <summary>A licensing provider holding one stored record, or none.</summary>
    sealed class StoredLicence(LicenseType? type, int? expiresInDays, bool saves) : IMessageBus, IDocumentSource, IItemLoader, LicenseInfo
    {
        /// <summary>
        /// Handlers are accepted and dropped, so the event never fires.
        /// </summary>
        public event EventHandler<StateEventArgs> Saved { add { } remove { } }

        public Task CloseAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// With no type, the loader returns a null record instead of this object.
        /// </summary>
        public Task<LicenseInfo> LoadAsync(CancellationToken cancellationToken) => Task.FromResult<LicenseInfo>(type is null ? null! : this);

        public Task<LicenseInfo> ReloadAsync(CancellationToken cancellationToken) => LoadAsync(cancellationToken);

        public Task<IRequestContext> LoadItem(object argument, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<bool> SaveItem(LicenseInfo item, CancellationToken cancellationToken) => Task.FromResult(saves);

        /// <summary>
        /// Only reached when `LoadAsync` returned this object, so `type` is not null here.
        /// </summary>
        public LicenseType GetLicenseType() => type!.Value;

        /// <summary>
        /// The expiry is computed from the current time at each call, so -1 means one day ago and
        /// null means no expiry.
        /// </summary>
        public DateTimeOffset? GetExpirationDate() => expiresInDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null;

        public bool IsValid() => true;

        public IDictionary<string, object> GetAdditionalProperties() => new Dictionary<string, object>();
    }
}
