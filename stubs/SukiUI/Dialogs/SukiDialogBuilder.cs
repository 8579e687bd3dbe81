// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Dialogs;

/// <summary>Fluent set-up of one dialog: <c>CreateDialog().WithViewModel(...).TryShow()</c>.</summary>
public class SukiDialogBuilder
{
    private readonly ISukiDialogManager _manager;
    private readonly SukiDialog _dialog = new();

    public SukiDialogBuilder(ISukiDialogManager manager)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    }

    /// <summary>
    /// Sets what the dialog shows; the factory receives the dialog being built. With
    /// <paramref name="showCardBackground"/> false the view is shown without the host's card around it.
    /// </summary>
    public SukiDialogBuilder WithViewModel(Func<ISukiDialog, object> viewModelFactory, bool showCardBackground = true)
    {
        ArgumentNullException.ThrowIfNull(viewModelFactory);
        _dialog.ViewModel = viewModelFactory(_dialog);
        _dialog.ShowCardBackground = showCardBackground;
        return this;
    }

    /// <summary>Shows the dialog; false when the manager refused it.</summary>
    public bool TryShow() => _manager.TryShowDialog(_dialog);
}
