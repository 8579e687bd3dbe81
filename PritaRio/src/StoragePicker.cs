/*
 * Shows Avalonia's platform dialogs for opening files, opening folders and saving a file. Each
 * method asks the injected window provider for the current TopLevel on every call, copies its
 * optional arguments into the matching Avalonia options object, and awaits the dialog on that
 * TopLevel's StorageProvider. The host reference is the only state kept, so the methods can be
 * called in any order.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal sealed class StoragePicker : IFilePicker
{
    protected readonly IWindowProvider Host;

    public StoragePicker(IWindowProvider host)
    {
        // A null host is rejected here, so later GetTopLevel calls can assume it is present.
        Host = host ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628534405));
    }

    [ItemCanBeNull]
    public async Task<IReadOnlyList<IStorageFile>> OpenFilesAsync([CanBeNull] IStorageFolder startLocation = null, [CanBeNull] string title = null, [CanBeNull] IReadOnlyList<FilePickerFileType> fileTypes = null, bool allowMultiple = false)
    {
        TopLevel topLevel = Host.GetTopLevel();
        // Without a TopLevel there is no StorageProvider to show a dialog on, so the call fails
        // with a plain Exception before any options are built.
        if (topLevel == null)
        {
            throw new Exception();
        }

        FilePickerOpenOptions filePickerOpenOptions = new FilePickerOpenOptions();
        filePickerOpenOptions.AllowMultiple = allowMultiple;
        // Null arguments are passed through unchanged, leaving those options null for Avalonia to
        // handle.
        filePickerOpenOptions.FileTypeFilter = fileTypes;
        filePickerOpenOptions.SuggestedStartLocation = startLocation;
        filePickerOpenOptions.Title = title;
        // The dialog's list is returned as given; the ItemCanBeNull annotation tells callers to
        // allow a null result.
        return await topLevel.StorageProvider.OpenFilePickerAsync(filePickerOpenOptions);
    }

    [ItemCanBeNull]
    public async Task<IReadOnlyList<IStorageFolder>> OpenFoldersAsync([CanBeNull] IStorageFolder startLocation = null, [CanBeNull] string title = null, bool allowMultiple = false)
    {
        // The same TopLevel check as for files applies before the folder dialog.
        TopLevel topLevel = Host.GetTopLevel();
        if (topLevel == null)
        {
            throw new Exception();
        }

        FolderPickerOpenOptions folderPickerOpenOptions = new FolderPickerOpenOptions();
        folderPickerOpenOptions.AllowMultiple = allowMultiple;
        folderPickerOpenOptions.SuggestedStartLocation = startLocation;
        folderPickerOpenOptions.Title = title;
        return await topLevel.StorageProvider.OpenFolderPickerAsync(folderPickerOpenOptions);
    }

    [ItemCanBeNull]
    public async Task<IStorageFile> SaveFileAsync([CanBeNull] IStorageFolder startLocation = null, [CanBeNull] string title = null, [CanBeNull] string defaultExtension = null, [CanBeNull] IReadOnlyList<FilePickerFileType> fileTypeChoices = null, bool showOverwritePrompt = true)
    {
        TopLevel topLevel = Host.GetTopLevel();
        if (topLevel == null)
        {
            throw new Exception();
        }

        FilePickerSaveOptions filePickerSaveOptions = new FilePickerSaveOptions();
        filePickerSaveOptions.DefaultExtension = defaultExtension;
        filePickerSaveOptions.FileTypeChoices = fileTypeChoices;
        // showOverwritePrompt defaults to true, so callers who pass nothing get a confirmation
        // before an existing file is replaced.
        filePickerSaveOptions.ShowOverwritePrompt = showOverwritePrompt;
        filePickerSaveOptions.SuggestedStartLocation = startLocation;
        filePickerSaveOptions.Title = title;
        // A single file is returned, which is null when the user cancels the save dialog.
        return await topLevel.StorageProvider.SaveFilePickerAsync(filePickerSaveOptions);
    }
}
