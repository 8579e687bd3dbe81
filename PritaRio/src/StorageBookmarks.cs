using System;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

/// <summary>
/// Reopens bookmarked files and folders through the storage provider of the window the host
/// supplies at call time.
/// </summary>
internal sealed class StorageBookmarks : IStorageBookmarks
{
    private readonly IWindowProvider host;

    public StorageBookmarks(IWindowProvider host)
    {
        this.host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public bool IsBookmarkSupported() => host.GetTopLevel()?.StorageProvider.CanOpen == true;

    public async Task<IStorageBookmarkFile> OpenBookmarkFileAsync(string bookmark) =>
        await host.GetTopLevel().StorageProvider.OpenFileBookmarkAsync(bookmark) as IStorageBookmarkFile;

    public async Task<IStorageFile> OpenFileAsync(string bookmark) =>
        await host.GetTopLevel().StorageProvider.OpenFileBookmarkAsync(bookmark);

    public async Task<IStorageFolder> OpenFolderAsync(string bookmark) =>
        await host.GetTopLevel().StorageProvider.OpenFolderBookmarkAsync(bookmark);
}
