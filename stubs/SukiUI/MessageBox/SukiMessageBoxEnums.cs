// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
namespace SukiUI.MessageBox;

/// <summary>Which buttons a <see cref="SukiMessageBoxHost"/> shows.</summary>
public enum SukiMessageBoxButtons
{
    OK,
    YesNo,
    YesNoCancel,
    RetryCancel,
}

/// <summary>The icon beside a message box's header.</summary>
public enum SukiMessageBoxIcons
{
    Information,
    Success,
    Warning,
    Error,
    Question,
}

/// <summary>What the user chose; <see cref="Close"/> when the box was closed without a button.</summary>
public enum SukiMessageBoxResult
{
    Close,
    OK,
    Cancel,
    Yes,
    No,
    Retry,
}

/// <summary>Settings for the window that <see cref="SukiMessageBox.ShowDialog"/> opens.</summary>
public class SukiMessageBoxOptions
{
    /// <summary>The window title.</summary>
    public string? Title { get; set; }
}
