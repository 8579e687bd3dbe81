/*
 * Holds the appearance and update-check preferences that a settings view binds to, keeps them in a
 * settings store, and mirrors them into the running Avalonia application. The constructor seeds
 * values from the live application. InitializeAsync then replaces them with stored values in a
 * fixed order: theme, canvas backgrounds, update flag. SaveAllSettingsAsync writes them back in
 * the same order. Theme and canvas colours are pushed into Application.Current as well as stored,
 * so the UI changes without a restart. Load errors are swallowed and leave the earlier values in
 * place, while save errors are logged.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Selnemex.Settings;

/// <summary>
/// ViewModel for the user-configurable appearance preferences.
/// </summary>
internal sealed partial class AppearanceViewModel : ObservableModel
{
  /// <summary>
  /// Used only to show an error dialog when the theme cannot be applied during a save.
  /// </summary>
  private readonly IDialogService dialogService;
  private readonly ISettingsService settingsService;

  /// <summary>
  /// CurrentAppTheme is the theme last applied to the application and SelectedAppTheme is the
  /// user's pick. SaveSelectedThemeAsync compares the two.
  /// </summary>
  [ObservableProperty]
  private ThemeVariant _currentAppTheme;

  [ObservableProperty]
  private ThemeVariant _selectedAppTheme;

  [ObservableProperty]
  private Color _canvasBackground1;

  [ObservableProperty]
  private Color _canvasBackground2;

  [ObservableProperty]
  private bool _autoCheckForUpdates = true;

  [ObservableProperty]
  private bool _showAutoCheckForUpdatesSetting;

  public AppearanceViewModel(IDialogService dialogService, ISettingsService settingsService)
  {
    this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
    this.settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

    // With no running application this falls back to Default. The selection starts equal to it, so
    // saving without a change reassigns nothing.
    CurrentAppTheme                 = Application.Current?.ActualThemeVariant ?? ThemeVariant.Default;
    SelectedAppTheme                = CurrentAppTheme;

    // A resource that is missing or is not a Color yields Transparent.
    CanvasBackground1          = Application.Current?.FindResource(EmbeddedStrings.Lookup(-628551969)) as Color? ?? Colors.Transparent;
    CanvasBackground2          = Application.Current?.FindResource(EmbeddedStrings.Lookup(-628552185)) as Color? ?? Colors.Transparent;

    ShowAutoCheckForUpdatesSetting = true;
  }

  public async Task InitializeAsync()
  {
    // Stored values replace the constructor's values only after this completes.
    await LoadAllSettingsAsync();
  }

  /// <summary>
  /// Loads all settings one after another.
  /// </summary>
  /// <returns></returns>
  private async Task LoadAllSettingsAsync()
  {
    // Each loader catches its own exceptions, so a failed theme read does not stop the later
    // loads.
    await LoadSelectedThemeAsync();
    await LoadCanvasBackgroundsAsync();
    await LoadAutoCheckForUpdatesAsync();
  }

  public async Task SaveAllSettingsAsync()
  {
    // Each saver catches its own write errors, so one failed write does not skip the later ones.
    await SaveSelectedThemeAsync();
    await SaveCanvasBackgroundsAsync();
    await SaveAutoCheckForUpdatesAsync();
  }

  /// <summary>
  /// Gets all available <see cref="ThemeVariant"/>s.
  /// </summary>
  public ThemeVariant[] AppThemes { get; } =
    [
      ThemeVariant.Default,
      ThemeVariant.Light,
      ThemeVariant.Dark
    ];

  private async Task LoadSelectedThemeAsync()
  {
    try
    {
      // The stored text is the theme's Key in string form, the same form the save writes.
      var theme = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.ThemeKey());
      if (theme is not null)
        theme.Apply(ApplyThemeKey);
    }
    catch (Exception) { }
  }

  /// <summary>
  /// Selects and applies the theme whose key text matches; an unknown key changes nothing.
  /// </summary>
  private void ApplyThemeKey(string key)
  {
    // The match is on the Key's text, so a stored "Dark" selects ThemeVariant.Dark.
    var theme = Array.Find(AppThemes, t => t.Key.ToString() == key);
    // Returning here leaves both theme properties at their previous values.
    if (theme is null || Application.Current is null) return;

    // All three are set together, so a later save finds Current equal to Selected and does not
    // reassign the theme.
    Application.Current.RequestedThemeVariant = theme;
    CurrentAppTheme = theme;
    SelectedAppTheme = theme;
  }

  public async Task SaveSelectedThemeAsync()
  {
    // Without an application, nothing is applied or stored.
    if (Application.Current is null) return;

    try
    {
      // The requested theme is only reassigned when the selection differs from the theme last
      // applied.
      if (CurrentAppTheme != SelectedAppTheme)
      {
        Application.Current.RequestedThemeVariant = SelectedAppTheme;
        CurrentAppTheme = SelectedAppTheme;
      }

      try
      {
        // The write runs even when the theme did not change.
        await settingsService.WriteSettingAsync(MessageStrings.ThemeKey(), value: SelectedAppTheme.Key.ToString());
      }
      catch (Exception e)
      {
        // Write failures are only logged here. The outer catch handles failures from applying the
        // theme and also shows a dialog.
        Log.Error(e, "Error while saving options settings!");
      }
    }
    catch (Exception e)
    {
      Log.Error(e, "Error while saving options settings!");
      // The title and message come from localization lookups, and the exception text is shown as
      // the detail.
      await dialogService.ChooseAsync(LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628528856), null),
                                      LocalizationManager.GetDefaultInstance().GetOrDefault(EmbeddedStrings.Lookup(-628529817), null),
                                      e.Message,
                                      DialogIcon.Error,
                                      DialogButton.Ok,
                                      false);
    }
  }

  private async Task LoadCanvasBackgroundsAsync()
  {
    try
    {
      // A stored string that Color.TryParse rejects leaves the current colour unchanged.
      var canvasBackground1 = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.CanvasBackground1Key());
      if (canvasBackground1 is not null)
        canvasBackground1.Apply(b =>
                                {
                                  if (Color.TryParse(b, out var color))
                                    CanvasBackground1 = color;
                                });

      var canvasBackground2 = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<string>(MessageStrings.CanvasBackground2Key());
      if (canvasBackground2 is not null)
        canvasBackground2.Apply(b =>
                                {
                                  if (Color.TryParse(b, out var color))
                                    CanvasBackground2 = color;
                                });

      // Stored colours also go into the resources the canvas reads, as the save does.
      if (Application.Current is not null && canvasBackground1 is not null)
        Application.Current.Resources[EmbeddedStrings.Lookup(-628551969)] = CanvasBackground1;
      if (Application.Current is not null && canvasBackground2 is not null)
        Application.Current.Resources[EmbeddedStrings.Lookup(-628552185)] = CanvasBackground2;
    }
    catch (Exception) { }
  }

  [RelayCommand]
  public void ResetCanvasBackgrounds()
  {
    // Only the properties change here. The resources and the stored settings follow on the next
    // SaveCanvasBackgroundsAsync.
    CanvasBackground1 = Color.Parse(s: "#FFF5F5F5");
    CanvasBackground2 = Colors.Transparent;
  }

  public async Task SaveCanvasBackgroundsAsync()
  {
    try
    {
      // The resource is set before the write, so the canvas shows the colour even if storing it
      // fails. Each colour has its own try, so a failure on the first does not skip the second.
      if (Application.Current is not null)
        Application.Current.Resources[EmbeddedStrings.Lookup(-628551969)] = CanvasBackground1;
      // The colour is stored in its string form, which the load parses back with Color.TryParse.
      await settingsService.WriteSettingAsync(MessageStrings.CanvasBackground1Key(), value: CanvasBackground1.ToString());
    }
    catch (Exception e)
    {
      Log.Error(e, "Error while saving options settings!");
    }

    try
    {
      if (Application.Current is not null)
        Application.Current.Resources[EmbeddedStrings.Lookup(-628552185)] = CanvasBackground2;
      await settingsService.WriteSettingAsync(MessageStrings.CanvasBackground2Key(), value: CanvasBackground2.ToString());
    }
    catch (Exception e)
    {
      Log.Error(e, "Error while saving options settings!");
    }
  }

  [RelayCommand]
  public async Task CheckNowAsync()
  {
    // This checks right away through the app host's update service and does not consult
    // AutoCheckForUpdates.
    await ShellApplication.GetAppHost().UpdateService().CheckForUpdatesAsync(true, true);
  }

  private async Task LoadAutoCheckForUpdatesAsync()
  {
    try
    {
      // The value is read as a nullable bool. A null result keeps the field's initial true.
      var autoCheckForUpdates = await settingsService.ReadEffectiveSettingValueOrFallbackAsync<bool?>(MessageStrings.AutoCheckForUpdatesKey());
      if (autoCheckForUpdates.HasValue)
        autoCheckForUpdates.Value.Apply(value => AutoCheckForUpdates = value);
    }
    catch (Exception) { }
  }

  public async Task SaveAutoCheckForUpdatesAsync()
  {
    try
    {
      // The flag is stored as a bool, while the theme and colours are stored as strings.
      await settingsService.WriteSettingAsync(MessageStrings.AutoCheckForUpdatesKey(), value: AutoCheckForUpdates);
    }
    catch (Exception e)
    {
      Log.Error(e, "Error while saving options settings!");
    }
  }
}
