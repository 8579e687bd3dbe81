// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Dialogs;

/// <summary>
/// Keeps the dialogs that are open, newest on top. A <see cref="SukiDialogHost"/> bound to the
/// manager shows the top one over the window.
/// </summary>
public interface ISukiDialogManager
{
    /// <summary>Raised after a dialog was shown or dismissed; the host then shows <see cref="ActiveDialog"/>.</summary>
    event EventHandler? DialogsChanged;

    /// <summary>The dialog on top, or null when none is open.</summary>
    ISukiDialog? ActiveDialog { get; }

    /// <summary>Starts building a dialog for this manager.</summary>
    SukiDialogBuilder CreateDialog();

    /// <summary>Shows the dialog on top of any open ones; false when it is already open.</summary>
    bool TryShowDialog(ISukiDialog dialog);

    /// <summary>Removes the dialog on top, revealing the one below it, if any.</summary>
    void DismissDialog();
}
