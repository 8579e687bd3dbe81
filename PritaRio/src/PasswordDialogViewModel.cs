/*
 * Holds the state of a password prompt: the password and its confirmation, translated placeholder
 * texts, a header icon and a confirmation warning flag. Editing either password clears that flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Selnemex.Bradelix.Serialization;

internal sealed partial class PasswordDialogViewModel : ObservableModel, IAsyncLoader
{
    [ObservableProperty] public Func<object?, Task> closeCallbackAsync;
    [ObservableProperty] public object? result;
    [ObservableProperty] private bool _confirm;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private ImageBinary _icon;
    [ObservableProperty] private string? _password;
    /// <summary>
    /// Placeholder texts are translated once, when the instance is created, through the default
    /// localization instance.
    /// </summary>
    [ObservableProperty] private string _passwordWatermark = LocalizationManager.GetDefaultInstance().Translate("Login.Password.Placeholder");
    [ObservableProperty] private bool _showConfirmWarning;
    [ObservableProperty] private string? _subheader;
    [ObservableProperty] private string _confirmPasswordWatermark = LocalizationManager.GetDefaultInstance().Translate("Login.ConfirmPassword.Placeholder");

    public PasswordDialogViewModel()
    {
        var loader = ResourceLoader.GetInstance();
        // The icon is loaded once, from resources of the executing assembly.
        Icon = loader.LoadImage("icon.png", "icon-source", "icon-fallback", 32, 48, 48, Assembly.GetExecutingAssembly());
    }

    partial void OnConfirmPasswordChanged(string? oldValue, string? newValue)
    {
        // Any edit hides a warning already shown; it stays hidden until something sets it again.
        ShowConfirmWarning = false;
    }

    partial void OnPasswordChanged(string? oldValue, string? newValue)
    {
        ShowConfirmWarning = false;
    }
}
