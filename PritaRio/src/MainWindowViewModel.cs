/*
 * Drives the main window: it keeps the title and the two title-bar button flags in step with
 * licence messages, restores and saves window geometry through the settings service, and gates
 * closing on the licence context. Licence kind and state arrive only through LayoutPair messages
 * registered in the constructor, so until the first message the button flags come from the fields'
 * default values. InitializeAsync must be awaited to restore geometry, and every close attempt
 * writes it back before the close check runs. StatusIconConverter separately maps dialog icon
 * kinds to Material icon values for bindings.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Material.Icons;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Selnemex.Settings;

internal sealed partial class MainWindowViewModel : ObservableModel
{
    [ObservableProperty] private LicenseViewModel _mainContext;
    protected readonly ISettingsService settingsService;

    public MainWindowViewModel(LicenseViewModel mainContext,
              ISettingsService settings,
              ISukiDialogManager sukiDialogManager,
              ISukiToastManager sukiToastManager)
    {
        // Each dependency is required, and a null one throws before any later dependency is
        // assigned.
        MainContext = mainContext ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628530295));
        settingsService = settings ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628530244));
        SukiDialogManager = sukiDialogManager ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628530269));
        SukiToastManager = sukiToastManager ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628530218));

        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628530276)) ?? EmbeddedStrings.Lookup(-628553240);
        // Both buttons share one rule: they are shown for a Free licence or for any state other
        // than Active, so Trial with Active hides both and Trial in any other state shows both.
        ShowEnterLicenseTitleBarButton = CurrentLicenseKind == LicenseType.Free || CurrentLicenseState != ActivationState.Active;
        ShowPurchaseTitleBarButton = CurrentLicenseKind == LicenseType.Free || CurrentLicenseState != ActivationState.Active;

        RegisterMessenger();
    }

    public ISukiDialogManager SukiDialogManager { get; init; }
    public ISukiToastManager SukiToastManager { get; init; }

    /// <summary>
    /// Written only by the LayoutPair handler; other code reads these to decide the title and
    /// button flags.
    /// </summary>
    [ObservableProperty] protected LicenseType currentLicenseKind;
    [ObservableProperty] protected ActivationState _currentLicenseState;
    [ObservableProperty] protected bool showEnterLicenseTitleBarButton;
    [ObservableProperty] protected bool showPurchaseTitleBarButton;
    [ObservableProperty] protected string title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628530276)) ?? EmbeddedStrings.Lookup(-628553240);
    [ObservableProperty] private bool _isMaximized;
    [ObservableProperty] private int? _left;
    /// <summary>
    /// Height and Width start as NaN rather than null, so a save before any load writes NaN instead
    /// of an empty value.
    /// </summary>
    [ObservableProperty] private double? _height = double.NaN;
    [ObservableProperty] private int? _top;
    [ObservableProperty] private double? _width = double.NaN;
    /// <summary>
    /// Prevents close confirm event repetitions.
    /// </summary>
    private bool _confirmCloseAllowed;

    public async Task InitializeAsync()
    {
        await LoadSettingsAsync();
    }

    /// <summary>
    /// WeakReferenceMessenger keeps only a weak reference to this recipient, so the registration
    /// alone does not keep the view model alive.
    /// </summary>
    private void RegisterMessenger()
    {
        //Register messenger events
        WeakReferenceMessenger.Default.Register<LayoutPair>(this, (_, m) =>
        {
            CurrentLicenseKind = m.GetPrimary();
            CurrentLicenseState = m.GetSecondary();

            // Three title cases: an active trial, an active perpetual or subscription licence, and
            // every other combination, including Free and any inactive state.
            if (m.GetPrimary() == LicenseType.Trial && m.GetSecondary() == ActivationState.Active)
            {
                Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628530211)) ?? EmbeddedStrings.Lookup(-628530189);
            }
            else if ((m.GetPrimary() == LicenseType.Perpetual || m.GetPrimary() == LicenseType.Subscription) && m.GetSecondary() == ActivationState.Active)
            {
                Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628530199)) ?? EmbeddedStrings.Lookup(-628530431);
            }
            else
            {
                Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628530369)) ?? EmbeddedStrings.Lookup(-628530348);
            }

            // Recomputed after the properties above are updated, so the flags always match the
            // message just received.
            ShowEnterLicenseTitleBarButton = CurrentLicenseKind == LicenseType.Free || CurrentLicenseState != ActivationState.Active;
            ShowPurchaseTitleBarButton = CurrentLicenseKind == LicenseType.Free || CurrentLicenseState != ActivationState.Active;
        });
    }

    [RelayCommand]
    public async Task OnClosingAsync(CancelEventArgs args)
    {
        // Settings are saved on every closing attempt, including cancelled ones, and a save
        // failure never blocks the close. An unconfirmed close is cancelled before the save is
        // awaited: a cancel set after the first await comes too late to keep the window open.
        if (!_confirmCloseAllowed)
        {
            args.Cancel = true;
        }

        try
        {
            await SaveSettingAsync();
        }
        catch
        { /* Do nothing. */ }

        // Called without awaiting, so this method can return while the licence check is still
        // running.
        HandleClosingAsync(args);
    }

    /// <summary>
    /// The cancel is repeated here because the window reads it when the handler first yields; the
    /// close itself happens later, through the NoOpMarker message sent after approval.
    /// </summary>
    private async void HandleClosingAsync(CancelEventArgs args)
    {
        if (!_confirmCloseAllowed)
        {
            args.Cancel = true;
            var wasClosed = await MainContext.IsCurrentVersionAsync();
            // Only a true result sets the flag, completes the context and sends the message; a
            // false result leaves the close cancelled, and the next attempt asks again.
            if (wasClosed)
            {
                _confirmCloseAllowed = true;

                await MainContext.CompleteImmediately();

                WeakReferenceMessenger.Default.Send(new NoOpMarker());
            }
        }
    }

    /// <summary>
    /// These helpers assign through the generated properties so change notifications fire, and
    /// return the assigned value.
    /// </summary>
    private double? SetHeight(double value) => Height = value;
    private int? SetLeft(int value) => Left = value;
    private bool SetIsMaximized(bool value) => IsMaximized = value;
    private int? SetTop(int value) => Top = value;
    private double? SetWidth(double value) => Width = value;

    /// <summary>
    /// Restores the geometry saved on the last close: size through the bound properties, position
    /// and maximised state through the messages the window answers. Unsaved values are left as
    /// they are, and a read failure is ignored like a save failure.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            // Each key falls back to null when nothing is stored, which is what the HasValue
            // checks below test for.
            var height = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<double?>(MessageStrings.WindowHeightKey(), null, null);
            var left = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<int?>(MessageStrings.WindowLeftKey(), null, null);
            var isMaximized = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<bool?>(MessageStrings.WindowIsMaximizedKey(), null, null);
            var top = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<int?>(MessageStrings.WindowTopKey(), null, null);
            var width = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<double?>(MessageStrings.WindowWidthKey(), null, null);

            if (height.HasValue)
                SetHeight(height.Value);
            if (width.HasValue)
                SetWidth(width.Value);
            // Position is applied only as a pair: a stored left of 100 with no stored top applies
            // neither and sends no IntPair message.
            if (left.HasValue && top.HasValue)
            {
                SetLeft(left.Value);
                SetTop(top.Value);
                WeakReferenceMessenger.Default.Send(new IntPair(left.Value, top.Value));
            }
            // A stored false and a missing value are treated alike, so only a saved true maximises
            // the window.
            if (isMaximized == true)
            {
                SetIsMaximized(true);
                WeakReferenceMessenger.Default.Send(new Placeholder());
            }
        }
        catch
        { /* Do nothing. */ }
    }

    private async Task SaveSettingAsync()
    {
        try
        {
            // All five writes share one try block, so a failure on an early key skips the keys
            // after it.
            var _ = await settingsService.WriteSettingAsync(MessageStrings.WindowHeightKey(), null, null, Height);
            var _2 = await settingsService.WriteSettingAsync(MessageStrings.WindowLeftKey(), null, null, Left);
            var _3 = await settingsService.WriteSettingAsync(MessageStrings.WindowIsMaximizedKey(), null, null, IsMaximized);
            var _4 = await settingsService.WriteSettingAsync(MessageStrings.WindowTopKey(), null, null, Top);
            var _5 = await settingsService.WriteSettingAsync(MessageStrings.WindowWidthKey(), null, null, Width);
        }
        catch
        { /* Do nothing. */ }
    }
}

internal sealed class StatusIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is DialogIconKind dialogIconKind)
        {
            // Any kind outside these five yields null, as does a value that is not a
            // DialogIconKind at all.
            return dialogIconKind switch
            {
                DialogIconKind.Error => (MaterialIconKind)1896,
                DialogIconKind.Information => (MaterialIconKind)3988,
                DialogIconKind.Question => (MaterialIconKind)3744,
                DialogIconKind.Success => (MaterialIconKind)1691,
                DialogIconKind.Warning => (MaterialIconKind)196,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// The converter is one-way; a binding that tries to convert back gets NotSupportedException.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
