/*
 * Shows modal dialogs through a Suki dialog manager and hands the user's choice back to an
 * awaiting caller. ShowAsync and ShowOptionsAsync each take a fresh view model from a factory and
 * fill it in. They wire every button to a handler that dismisses the dialog and completes a
 * TaskCompletionSource, show the dialog on the dispatcher, then await that source. ValidateAsync
 * builds a password prompt on top of ShowAsync and uses its closing hook to block invalid input.
 * ChooseAsync goes through a Suki message box instead and maps presets and results in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.MessageBox;

internal sealed class SukiDialogService : IDialogService
{
    /// <summary>
    /// Called once per ShowAsync or ShowOptionsAsync call, so each dialog gets its own view model
    /// whose Buttons, Content and Title are then overwritten.
    /// </summary>
    protected Func<DialogViewModel> SettingsFactory;
    protected Func<PasswordDialogViewModel> PasswordModelFactory;
    protected IDelegateInvoker Dispatcher;
    protected ISukiDialogManager DialogManager;
    protected IWindowProvider WindowSource;

    /// <summary>
    /// All five dependencies are required; a null one throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public SukiDialogService(IDelegateInvoker dispatcher, ISukiDialogManager dialogManager, IWindowProvider windowSource, Func<DialogViewModel> settingsFactory, Func<PasswordDialogViewModel> passwordModelFactory)
    {
        SettingsFactory = settingsFactory ?? throw new ArgumentNullException(nameof(settingsFactory));
        PasswordModelFactory = passwordModelFactory ?? throw new ArgumentNullException(nameof(passwordModelFactory));
        Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        DialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        WindowSource = windowSource ?? throw new ArgumentNullException(nameof(windowSource));
    }

    /// <summary>
    /// Only asks the manager to dismiss its current dialog; nothing is opened here.
    /// </summary>
    public void ShowDialog() => DialogManager.DismissDialog();

    /// <summary>
    /// The runner's value is the clicked CommandEntry, or whatever result a content loader or the
    /// view model's close callback passed in.
    /// </summary>
    public async Task<AsyncActionRunner> ShowAsync(object content, string? title = null, CommandEntry? thirdButton = null, CommandEntry? secondButton = null, CommandEntry? firstButton = null, bool canResize = false, Action<ClosingArgs>? onClosing = null)
    {
        var window = WindowSource.GetWindow();
        // Without a window nothing is shown and the call fails before any button is wired.
        if (window is null)
        {
            throw new Exception();
        }

        // Every close path uses TrySetResult, so only the first completion counts and later ones
        // are ignored.
        var tcs = new TaskCompletionSource<object?>();

        // Runs from a RelayCommand. If onClosing sets ShouldPrevent, the dialog stays open and the
        // task stays pending until another button or callback completes it.
        async void CloseWithButton(CommandEntry button)
        {
            if (onClosing is not null)
            {
                var args = new ClosingArgs(button);
                onClosing(args);
                if (args.GetShouldPrevent())
                {
                    return;
                }
            }

            // The dismiss happens before the result is set, so the awaiting caller resumes after
            // the dialog is gone.
            await DismissAsync(window);
            tcs.TrySetResult(button);
        }

        // Buttons are added in first, second, third order, whatever the parameter order, and nulls
        // are skipped. For example, passing only thirdButton yields a single button.
        var buttons = new List<CommandEntry>();
        if (firstButton is not null)
        {
            firstButton.SetCommand(new RelayCommand(() => CloseWithButton(firstButton)));
            buttons.Add(firstButton);
        }

        if (secondButton is not null)
        {
            secondButton.SetCommand(new RelayCommand(() => CloseWithButton(secondButton)));
            buttons.Add(secondButton);
        }

        if (thirdButton is not null)
        {
            thirdButton.SetCommand(new RelayCommand(() => CloseWithButton(thirdButton)));
            buttons.Add(thirdButton);
        }

        var dialog = SettingsFactory();
        dialog.Buttons = new ObservableCollection<CommandEntry>(buttons);
        dialog.Content = content;
        dialog.Title = title;

        // Content implementing IAsyncLoader receives this runner as CloseCallbackAsync and can close
        // the dialog with its own result.
        var runner = new AsyncActionRunner(result =>
        {
            DialogManager.DismissDialog();
            tcs.TrySetResult(result);
            return Task.CompletedTask;
        });

        if (content is IAsyncLoader loader)
        {
            loader.CloseCallbackAsync = runner.InvokeAsync;
        }

        // The callback is installed only when the factory's view model has none, and it clears
        // itself after the first call.
        if (dialog.CloseCallbackAsync is null)
        {
            dialog.CloseCallbackAsync = result =>
            {
                tcs.TrySetResult(result);
                dialog.CloseCallbackAsync = null;
                return Task.CompletedTask;
            };
        }

        // This await covers only the scheduling and showing of the dialog; the wait for a choice
        // happens on the next line.
        await Dispatcher.InvokeAsync(new Action(() =>
        {
            DialogManager.CreateDialog()
                .WithViewModel(_ => dialog, true)
                .TryShow();
        }), Array.Empty<object>());

        var dialogResult = await tcs.Task;
        // The chosen value is stored in the runner, so callers read it through GetValue.
        runner.SetValue(dialogResult);
        return runner;
    }

    /// <summary>
    /// Returns the Tag of the clicked button, or the result passed to the view model's close
    /// callback. There is no closing hook, so any button closes immediately.
    /// </summary>
    public async Task<object?> ShowOptionsAsync(string title, string? text, object content,
        IEnumerable<CommandEntry>? buttons = null, DialogIconKind? icon = null,
        bool hideOkButton = false)
    {
        var window = WindowSource.GetWindow();
        if (window is null)
        {
            throw new Exception();
        }

        var dialog = SettingsFactory();
        dialog.Buttons = new ObservableCollection<CommandEntry>(buttons ?? Enumerable.Empty<CommandEntry>());
        dialog.Content = content;
        dialog.Icon = icon;
        dialog.Title = title;
        dialog.Text = text;

        var tcs = new TaskCompletionSource<object?>();

        async void CloseWithButton(CommandEntry button)
        {
            // The Tag is written to the view model before the dismiss and is also used as the
            // task's result.
            dialog.Result = button.GetTag();
            await DismissAsync(window);
            tcs.TrySetResult(button.GetTag());
        }

        // With null or empty buttons nothing is wired here, so only the view model's close
        // callback can complete the task.
        if (buttons is not null && buttons.Count() > 0)
        {
            foreach (var button in buttons)
            {
                button.SetCommand(new RelayCommand(() => CloseWithButton(button)));
            }
        }

        if (dialog.CloseCallbackAsync is null)
        {
            dialog.CloseCallbackAsync = result =>
            {
                tcs.TrySetResult(result);
                dialog.CloseCallbackAsync = null;
                return Task.CompletedTask;
            };
        }

        await Dispatcher.InvokeAsync(new Action(() =>
        {
            DialogManager.CreateDialog()
                .WithViewModel(_ => dialog, true)
                .TryShow();
        }), Array.Empty<object>());

        return await tcs.Task;
    }

    /// <summary>
    /// A null buttons value matches no preset and throws NotImplementedException, as do unknown
    /// presets.
    /// </summary>
    public async Task<DialogResult?> ChooseAsync(string title, string header, string? message = null, DialogIcon icon = DialogIcon.None,
        DialogButton? buttons = DialogButton.Ok, bool lockWindow = false)
    {
        if (WindowSource.GetWindow() is null)
        {
            throw new Exception();
        }

        // Several presets map onto a smaller set. For example, OkCancel shows Yes/No buttons, so a
        // "Cancel" choice comes back as No, and Close shows the OK button.
        var messageButton = buttons switch
        {
            DialogButton.Ok => SukiMessageBoxButtons.OK,
            DialogButton.OkCancel => SukiMessageBoxButtons.YesNo,
            DialogButton.YesNo => SukiMessageBoxButtons.YesNo,
            DialogButton.YesNoCancel => SukiMessageBoxButtons.YesNoCancel,
            DialogButton.AbortRetryIgnore => SukiMessageBoxButtons.RetryCancel,
            DialogButton.RetryCancel => SukiMessageBoxButtons.RetryCancel,
            DialogButton.Close => SukiMessageBoxButtons.OK,
            _ => throw new NotImplementedException()
        };

        // None and unmapped icon values leave the box without an icon.
        SukiMessageBoxIcons? messageIcon = icon switch
        {
            DialogIcon.Error => SukiMessageBoxIcons.Error,
            DialogIcon.Success => SukiMessageBoxIcons.Success,
            DialogIcon.Information => SukiMessageBoxIcons.Information,
            DialogIcon.Question => SukiMessageBoxIcons.Question,
            DialogIcon.Warning => SukiMessageBoxIcons.Warning,
            _ => null
        };

        // Header is required text while message may be null, giving a box with only a header.
        var messageBox = new SukiMessageBoxHost
        {
            ActionButtonsPreset = messageButton,
            Content = message,
            Header = header,
            IconPreset = messageIcon,
        };

        // A null title becomes an empty string.
        var result = await SukiMessageBox.ShowDialog(messageBox, new SukiMessageBoxOptions
        {
            Title = title ?? string.Empty
        });

        // A Close result becomes DialogResult.None; results with no case here, such as Abort or
        // Ignore, throw.
        return result switch
        {
            SukiMessageBoxResult.OK => DialogResult.Ok,
            SukiMessageBoxResult.Cancel => DialogResult.Cancel,
            SukiMessageBoxResult.No => DialogResult.No,
            SukiMessageBoxResult.Yes => DialogResult.Yes,
            SukiMessageBoxResult.Retry => DialogResult.Retry,
            SukiMessageBoxResult.Close => DialogResult.None,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Returns the entered password only when the OK button closes the dialog. Cancel, a non-button
    /// result or a missing window all yield null; unlike the other methods, a missing window does
    /// not throw.
    /// </summary>
    public async Task<string?> ValidateAsync(string title, string? subheader = null, bool confirm = false, string? passwordWatermark = null, int maxLength = 1024, Func<string, Tuple<bool, string>>? validator = null)
    {
        if (WindowSource.GetWindow() is null)
        {
            return null;
        }

        var passwordProperties = PasswordModelFactory();
        passwordProperties.Confirm = confirm;
        passwordProperties.Subheader = subheader;

        // A null or empty watermark keeps whatever default the factory's model has.
        if(!string.IsNullOrEmpty(passwordWatermark)) passwordProperties.PasswordWatermark = passwordWatermark;

        // Each button's Tag identifies it later; the OK tag is compared case-insensitively both in
        // the closing hook and on the final result.
        var cancelButton = new CommandEntry();
        cancelButton.SetHeader(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529069)));
        cancelButton.SetTag(EmbeddedStrings.Lookup(-628529075));

        var okButton = new CommandEntry();
        okButton.SetHeader(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529026)));
        okButton.SetTag(EmbeddedStrings.Lookup(-628529110));

        // okButton goes into the thirdButton slot and cancelButton into firstButton, so the dialog
        // shows Cancel first and OK second.
        var runner = await ShowAsync(passwordProperties, title, okButton, null, cancelButton, false, args =>
        {
            // Only the OK tag is checked, so Cancel and any untagged button close without
            // validation.
            var tag = args.GetButton()?.GetTag() as string;
            if (tag is null || !string.Equals(tag, EmbeddedStrings.Lookup(-628529110), StringComparison.OrdinalIgnoreCase)) return;
            // An empty password keeps the dialog open without showing a warning.
            if (string.IsNullOrEmpty(passwordProperties.Password))
            {
                args.SetShouldPrevent(true);
                return;
            }

            // The confirmation must match exactly with an ordinal, case-sensitive comparison; on a
            // mismatch the warning flag is raised and closing is blocked.
            if (passwordProperties.Confirm && !string.Equals(passwordProperties.Password, passwordProperties.ConfirmPassword, StringComparison.Ordinal))
            {
                passwordProperties.ShowConfirmWarning = true;
                args.SetShouldPrevent(true);
            }
        });

        // The value is a CommandEntry after a button click, so its Tag replaces the ToString text;
        // other callback results are compared through ToString.
        var result = runner?.GetValue()?.ToString();
        if (runner?.GetValue() is CommandEntry button)
        {
            result = button.GetTag()?.ToString();
        }

        return string.Equals(result, EmbeddedStrings.Lookup(-628529110), StringComparison.OrdinalIgnoreCase)
            ? passwordProperties.Password
            : null;
    }

    /// <summary>
    /// Returns an already completed task, so the await in the button handlers continues
    /// synchronously.
    /// </summary>
    private Task DismissAsync(Window window)
    {
        DialogManager.DismissDialog();
        return Task.CompletedTask;
    }
}
