// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia.Controls.Notifications;
using SukiUI.Enums;

namespace SukiUI.Toasts;

/// <summary>A toast notification queued on an <see cref="ISukiToastManager"/>.</summary>
public interface ISukiToast
{
    string? Title { get; }

    object? Content { get; }

    NotificationType Type { get; }
}

/// <summary>The toast the builder creates, with its dismissal rules and action buttons.</summary>
public class SukiToast : ISukiToast
{
    private readonly List<ToastAction> _actions = new();

    public string? Title { get; internal set; }

    public object? Content { get; internal set; }

    public NotificationType Type { get; internal set; } = NotificationType.Information;

    /// <summary>Time after which the toast dismisses itself, or null to stay until dismissed.</summary>
    internal TimeSpan? DismissAfter { get; set; }

    /// <summary>Restart the dismissal countdown when the pointer leaves the toast (it is paused while over it).</summary>
    internal bool ResetOnHover { get; set; }

    internal bool DismissOnClick { get; set; }

    internal IReadOnlyList<ToastAction> Actions => _actions;

    internal void AddAction(ToastAction action) => _actions.Add(action);
}

internal sealed record ToastAction(object Content, Action<ISukiToast> OnClicked, bool DismissOnClick, SukiButtonStyles Style);
