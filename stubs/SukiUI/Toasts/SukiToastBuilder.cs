// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia.Controls.Notifications;
using SukiUI.Enums;

namespace SukiUI.Toasts;

/// <summary>Fluent set-up of one toast, ending with <see cref="Queue"/>.</summary>
public class SukiToastBuilder
{
    private readonly SukiToast _toast = new();
    private readonly ISukiToastManager _manager;

    public SukiToastBuilder(ISukiToastManager manager)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    }

    public SukiToastBuilder WithTitle(string? title)
    {
        _toast.Title = title;
        return this;
    }

    /// <summary>Text, a control, or a view model (shown through the app's data templates).</summary>
    public SukiToastBuilder WithContent(object? content)
    {
        _toast.Content = content;
        return this;
    }

    /// <summary>Sets the kind of toast: it chooses the icon and the colour of the side strip.</summary>
    public SukiToastBuilder SetType(NotificationType type)
    {
        _toast.Type = type;
        return this;
    }

    /// <summary>Choices for how the toast goes away.</summary>
    public DismissOptions Dismiss() => new(this);

    /// <summary>
    /// Adds a button below the content; <paramref name="onClicked"/> receives the toast, and with
    /// <paramref name="dismissOnClick"/> the toast is dismissed after the click.
    /// </summary>
    public SukiToastBuilder AddActionButton(object buttonContent, Action<ISukiToast> onClicked, bool dismissOnClick, SukiButtonStyles style)
    {
        ArgumentNullException.ThrowIfNull(onClicked);
        _toast.AddAction(new ToastAction(buttonContent, onClicked, dismissOnClick, style));
        return this;
    }

    /// <summary>Hands the toast to the manager and returns it.</summary>
    public ISukiToast Queue()
    {
        _manager.Queue(_toast);
        return _toast;
    }

    public sealed class DismissOptions
    {
        private readonly SukiToastBuilder _builder;

        internal DismissOptions(SukiToastBuilder builder) => _builder = builder;

        /// <summary>
        /// Dismisses the toast <paramref name="delay"/> after it appears. With
        /// <paramref name="resetOnHover"/> the countdown pauses while the pointer is over the toast
        /// and starts again in full when it leaves.
        /// </summary>
        public SukiToastBuilder After(TimeSpan delay, bool resetOnHover = false)
        {
            _builder._toast.DismissAfter = delay;
            _builder._toast.ResetOnHover = resetOnHover;
            return _builder;
        }

        /// <summary>Dismisses the toast when it is clicked.</summary>
        public SukiToastBuilder ByClicking()
        {
            _builder._toast.DismissOnClick = true;
            return _builder;
        }
    }
}
