// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SukiUI.Internal;

namespace SukiUI.MessageBox;

/// <summary>Opens a <see cref="SukiMessageBoxHost"/> in a modal window and returns the user's choice.</summary>
public static class SukiMessageBox
{
    /// <summary>
    /// Shows the box in its own window, modal to the app's active (else main) window when there is
    /// one. Completes with the clicked button's result, or <see cref="SukiMessageBoxResult.Close"/>
    /// when the window is closed without a choice.
    /// </summary>
    public static Task<SukiMessageBoxResult> ShowDialog(SukiMessageBoxHost messageBox, SukiMessageBoxOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(messageBox);
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.InvokeAsync(() => ShowDialog(messageBox, options));
        }
        return ShowOnUiThread(messageBox, options ?? new SukiMessageBoxOptions());
    }

    private static async Task<SukiMessageBoxResult> ShowOnUiThread(SukiMessageBoxHost messageBox, SukiMessageBoxOptions options)
    {
        var window = new Window
        {
            Title = options.Title ?? string.Empty,
            Content = messageBox,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        window.Follow(Window.BackgroundProperty, Res.OpaqueCardBackground);

        var result = SukiMessageBoxResult.Close;
        void OnChosen(object? sender, SukiMessageBoxResult chosen)
        {
            result = chosen;
            window.Close();
        }

        messageBox.ResultChosen += OnChosen;
        try
        {
            var owner = FindOwner();
            if (owner is not null)
            {
                await window.ShowDialog(owner);
            }
            else
            {
                var closed = new TaskCompletionSource();
                window.Closed += (_, _) => closed.TrySetResult();
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Show();
                await closed.Task;
            }
        }
        finally
        {
            messageBox.ResultChosen -= OnChosen;
            // The host can be shown again later, in another window.
            window.Content = null;
        }
        return result;
    }

    private static Window? FindOwner()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return null;
        return desktop.Windows.FirstOrDefault(w => w.IsActive && w.IsVisible) ?? (desktop.MainWindow is { IsVisible: true } main ? main : null);
    }
}
