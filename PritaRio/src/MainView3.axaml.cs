/*
 * Applies the saved theme, keeps a theme-dependent resource in step with the actual theme variant,
 * and turns messages into toast notifications. Construction registers the ExportOptions handler
 * and subscribes to theme changes. Initialization loads the theme from settings before starting
 * the app host, and loading initializes a LicenseViewModel data context when one is present. The
 * keyed resource exists only while the actual variant is Dark, both after the theme loads and
 * after every later change. Each ExportOptions message becomes a toast whose title, content,
 * dismissal, type and action buttons come from that message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using Serilog;
using SukiUI.Enums;
using SukiUI.Toasts;
using Selnemex.Settings;

internal sealed partial class MainView3 : UserControl
{
    /// <summary>
    /// These are the candidates ApplyTheme searches, matched by the string form of each Key.
    /// </summary>
    private readonly ThemeVariant[] themeVariants = [ThemeVariant.Default, ThemeVariant.Light, ThemeVariant.Dark];

    public MainView3()
    {
        // WeakReferenceMessenger holds this recipient only weakly, so the registration does not by
        // itself keep the view alive.
        RegisterMessages();
        InitializeComponent();
        if (Application.Current != null)
        {
            Application.Current.ActualThemeVariantChanged += OnActualThemeVariantChanged;
        }
    }

    protected override async void OnInitialized()
    {
        base.OnInitialized();
        // The theme load is awaited first, so the host starts only after any saved theme has been
        // requested.
        await LoadThemeAsync();
        await ShellApplication.GetAppHost().StartAsync();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Any other kind of data context is left uninitialized.
        if (DataContext is LicenseViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private ThemeVariant[] GetThemeVariants()
    {
        return themeVariants;
    }

    /// <summary>
    /// Applies the theme variant whose key text matches; an unknown key changes nothing.
    /// </summary>
    private void ApplyTheme(string key)
    {
        var theme = Array.Find(GetThemeVariants(), t => t.Key.ToString() == key);
        if (theme != null && Application.Current != null)
        {
            Application.Current.RequestedThemeVariant = theme;
        }
    }

    private async Task LoadThemeAsync()
    {
        try
        {
            // The method returns with no change when no ISettingsService is registered, since
            // ReturnDefault yields null, or when there is no application.
            if (ShellApplication.GetAppHost().GetContainer().Resolve(typeof(ISettingsService), IfUnresolved.ReturnDefault) is not ISettingsService settingsService
                || Application.Current == null)
            {
                return;
            }

            // The fallback passed is null, so a theme is applied only when the call returns a
            // value.
            var theme = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.ThemeKey(), null, null);
            theme?.Apply(ApplyTheme);

            // This check runs after the theme is requested, so the resource follows the variant
            // just applied. The color has alpha 68 and black channels.
            if (Application.Current.ActualThemeVariant == ThemeVariant.Dark)
            {
                Application.Current.Resources[EmbeddedStrings.Lookup(-628555263)] = new Color(68, 0, 0, 0);
            }
            else if (Application.Current.Resources.ContainsKey(EmbeddedStrings.Lookup(-628555263)))
            {
                Application.Current.Resources.Remove(EmbeddedStrings.Lookup(-628555263));
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnActualThemeVariantChanged(object sender, EventArgs e)
    {
        if (Application.Current == null)
        {
            return;
        }

        // The same rule as in LoadThemeAsync, repeated whenever the actual variant changes later.
        if (Application.Current.ActualThemeVariant == ThemeVariant.Dark)
        {
            Application.Current.Resources[EmbeddedStrings.Lookup(-628555263)] = new Color(68, 0, 0, 0);
            return;
        }

        if (Application.Current.Resources.ContainsKey(EmbeddedStrings.Lookup(-628555263)))
        {
            Application.Current.Resources.Remove(EmbeddedStrings.Lookup(-628555263));
        }
    }

    private void RegisterMessages()
    {
        WeakReferenceMessenger.Default.Register<ExportOptions>(this, (_, message) =>
        {
            try
            {
                var builder = ShellApplication.GetAppHost().GetToastManager().CreateToast();
                if (message.GetName() != null)
                {
                    builder.WithTitle(message.GetName());
                }

                if (message.Tag != null)
                {
                    builder.WithContent(message.Tag);
                }

                // A missing timeout means three seconds. A zero timeout adds no timed dismissal.
                // Any other value is used as given.
                if (!message.GetTimeout().HasValue)
                {
                    builder.Dismiss().After(TimeSpan.FromSeconds(3), true);
                }
                else if (message.GetTimeout().HasValue && message.GetTimeout() != TimeSpan.Zero)
                {
                    builder.Dismiss().After(message.GetTimeout().Value, true);
                }

                // The message's IsEnabled flag additionally allows the toast to be dismissed by
                // clicking.
                if (message.IsEnabled())
                {
                    builder.Dismiss().ByClicking();
                }

                if (message.GetLevel().HasValue)
                {
                    // Kinds not listed map to Information. Without a level, no type is set at all.
                    builder.SetType(message.GetLevel().Value switch
                    {
                        NotificationKind.Error => NotificationType.Error,
                        NotificationKind.Information => NotificationType.Information,
                        NotificationKind.Success => NotificationType.Success,
                        NotificationKind.Warning => NotificationType.Warning,
                        _ => NotificationType.Information
                    });
                }

                if (message.Items?.Any() == true)
                {
                    foreach (var item in message.Items)
                    {
                        // Each item adds a button whose action awaits that item's Factory. The
                        // item's IsEnabled flag chooses Flat rather than Rounded styling.
                        builder.AddActionButton(
                            item.GetName(),
                            async _ => await item.Factory(),
                            true,
                            item.IsEnabled() ? SukiButtonStyles.Flat : SukiButtonStyles.Rounded);
                    }
                }

                builder.Queue();
            }
            catch (Exception exception)
            {
                // Any failure while building or queuing the toast is logged instead of rethrown,
                // so the handler survives a bad message.
                Log.Error(exception, EmbeddedStrings.Lookup(-628523104));
            }
        });
    }
}
