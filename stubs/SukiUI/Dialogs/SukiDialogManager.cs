// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Dialogs;

/// <summary>Thread-safe <see cref="ISukiDialogManager"/>; events are raised on the calling thread.</summary>
public class SukiDialogManager : ISukiDialogManager
{
    private readonly List<ISukiDialog> _dialogs = new();
    private readonly object _gate = new();

    public event EventHandler? DialogsChanged;

    public ISukiDialog? ActiveDialog
    {
        get
        {
            lock (_gate) return _dialogs.Count == 0 ? null : _dialogs[^1];
        }
    }

    public SukiDialogBuilder CreateDialog() => new(this);

    public bool TryShowDialog(ISukiDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        lock (_gate)
        {
            if (_dialogs.Contains(dialog)) return false;
            _dialogs.Add(dialog);
        }
        DialogsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void DismissDialog()
    {
        lock (_gate)
        {
            if (_dialogs.Count == 0) return;
            _dialogs.RemoveAt(_dialogs.Count - 1);
        }
        DialogsChanged?.Invoke(this, EventArgs.Empty);
    }
}
