/*
 * Holds one image entry: its storage file, its bitmap and a similarity percent. Setting File
 * derives DisplayPath, and that change also raises a notification for FormattedDisplayText, the
 * file name alone.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class ImageItemViewModel3 : ObservableModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedDisplayText))]
    private string? displayPath;

    [ObservableProperty] private IStorageFile? file;
    [ObservableProperty] private Bitmap? image;
    [ObservableProperty] private double? similarityPercent;

    public string? FormattedDisplayText => GetFormattedDisplayText();
    //gets last section of just the file's name from the full filepath
    private string? GetFormattedDisplayText()
    {
        // A null or empty path is returned as it is.
        if (string.IsNullOrEmpty(DisplayPath))
            return DisplayPath;

        // return just the file name
        return System.IO.Path.GetFileName(DisplayPath);
    }

    async partial void OnFileChanged(IStorageFile? oldValue, IStorageFile? newValue)
    {
        // Prefers the local file system path and falls back to the URI's LocalPath. A null file
        // gives a null path.
        DisplayPath = newValue?.TryGetLocalPath() ?? newValue?.Path.LocalPath;
    }
}
