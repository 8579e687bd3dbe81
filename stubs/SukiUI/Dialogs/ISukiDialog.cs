// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.Dialogs;

/// <summary>A dialog shown by a <see cref="SukiDialogHost"/> through an <see cref="ISukiDialogManager"/>.</summary>
public interface ISukiDialog
{
    /// <summary>What the dialog shows; a view model is turned into a view by the app's data templates.</summary>
    object? ViewModel { get; set; }

    /// <summary>Whether the host draws its card (background, padding, shadow) around the view.</summary>
    bool ShowCardBackground { get; set; }
}

/// <summary>The dialog model the builder creates.</summary>
public class SukiDialog : ISukiDialog
{
    public object? ViewModel { get; set; }

    public bool ShowCardBackground { get; set; } = true;
}
