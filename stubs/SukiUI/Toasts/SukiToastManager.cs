// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Toasts;

/// <summary>Thread-safe <see cref="ISukiToastManager"/>; events are raised on the calling thread.</summary>
public class SukiToastManager : ISukiToastManager
{
    private readonly List<ISukiToast> _toasts = new();
    private readonly object _gate = new();

    public event EventHandler? ToastsChanged;

    public IReadOnlyList<ISukiToast> Toasts
    {
        get
        {
            lock (_gate) return _toasts.ToArray();
        }
    }

    public SukiToastBuilder CreateToast() => new(this);

    public void Queue(ISukiToast toast)
    {
        ArgumentNullException.ThrowIfNull(toast);
        lock (_gate)
        {
            if (_toasts.Contains(toast)) return;
            _toasts.Add(toast);
        }
        ToastsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dismiss(ISukiToast toast)
    {
        lock (_gate)
        {
            if (!_toasts.Remove(toast)) return;
        }
        ToastsChanged?.Invoke(this, EventArgs.Empty);
    }
}
