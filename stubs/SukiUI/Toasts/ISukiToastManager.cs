// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Toasts;

/// <summary>Keeps queued toasts in order; a <see cref="SukiToastHost"/> bound to it shows them.</summary>
public interface ISukiToastManager
{
    /// <summary>Raised after a toast was queued or dismissed.</summary>
    event EventHandler? ToastsChanged;

    /// <summary>The queued toasts, oldest first.</summary>
    IReadOnlyList<ISukiToast> Toasts { get; }

    /// <summary>Starts building a toast for this manager.</summary>
    SukiToastBuilder CreateToast();

    void Queue(ISukiToast toast);

    void Dismiss(ISukiToast toast);
}
