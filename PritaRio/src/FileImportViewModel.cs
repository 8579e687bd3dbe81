/*
 * Keeps the list of imported images and ties it to the document commands. Images come from dropped
 * files, the file picker or the clipboard. Each is turned into a UMat and wrapped by the two
 * factories. The first image added becomes the active document, or the default document if only
 * that slot is empty. Two event handlers copy the active and default documents into
 * OrchestratorSource1 and OrchestratorSource2. Selecting a list item sets the current document,
 * and RefreshCanPaste must run before PasteImageCommand can be enabled.
 */
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PritaRio.Core;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal sealed partial class FileImportViewModel : ObservableModel {
    private readonly IClipboardService _clipboard;
    private readonly IFilePicker _filePicker;
    private readonly IDialogService _messageBox;
    private readonly IDocumentCommands _documentCommands;
    /// <summary>
    /// Wraps a loaded document as a list item; the object built by _imageDataFactory is passed to
    /// it as the IDocumentItem.
    /// </summary>
    private readonly Func<IDocumentItem, ImageItemViewModel> _fileFactory;
    /// <summary>
    /// Builds the document from the converted matrix, a path string used as the display path for
    /// duplicate checks, and a string taken from Client.
    /// </summary>
    private readonly Func<UMat, string, string, StaticImageProcessor> _imageDataFactory;

    [ObservableProperty]
    public ImageItemViewModel? selectedFile;

    [ObservableProperty]
    protected IDocumentItem? orchestratorSelectedSource;

    /// <summary>
    /// Mirrors the active document; it is written only by OnActiveDocumentChanged.
    /// </summary>
    [ObservableProperty]
    protected IDocumentItem? orchestratorSource1;

    /// <summary>
    /// Mirrors the default document; it is written only by OnDefaultDocumentChanged.
    /// </summary>
    [ObservableProperty]
    protected IDocumentItem? orchestratorSource2;

    /// <summary>
    /// Gates PasteImageCommand and is changed only by RefreshCanPaste, so it stays false until that
    /// method finds a bitmap.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PasteImageCommand))]
    private bool canPaste;

    [ObservableProperty]
    private ObservableCollection<ImageItemViewModel> files = [];

    public FileImportViewModel(
        IClipboardService clipboard,
        IDialogService messageBox,
        IFilePicker filePicker,
        IDocumentCommands documentCommands,
        Func<IDocumentItem, ImageItemViewModel> fileFactory,
        Func<UMat, string, string, StaticImageProcessor> imageDataFactory
    ) {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _messageBox = messageBox ?? throw new ArgumentNullException(nameof(messageBox));
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        _fileFactory = fileFactory ?? throw new ArgumentNullException(nameof(fileFactory));
        _imageDataFactory = imageDataFactory ?? throw new ArgumentNullException(nameof(imageDataFactory));

        // The sources are not read here, so both stay null until the first change event is raised.
        _documentCommands.AddActiveDocumentChangedHandler(OnActiveDocumentChanged);
        _documentCommands.AddDefaultDocumentChangedHandler(OnDefaultDocumentChanged);
    }

    [RelayCommand]
    public async Task DropFiles(List<IStorageItem>? files) {
        if (files == null) {
            return;
        }

        // Dropped folders are skipped, because only IStorageFile entries are kept.
        List<IStorageFile> filesList = files.OfType<IStorageFile>().ToList();
        if (filesList.Any()) {
            bool problem = false;
            // Each file is tried on its own, so one failure does not stop the rest. A duplicate
            // returns false and is not counted as a problem.
            foreach (IStorageFile file in filesList) {
                try {
                    _ = await TryAddFile(file);
                } catch (Exception) {
                    problem = true;
                }
            }

            // One dialog is shown after the loop, however many files failed.
            if (problem) {
                _ = await _messageBox.ChooseAsync(
                    LocalizationManager.GetDefaultInstance().Translate(Client.AppName),
                    LocalizationManager.GetDefaultInstance().Translate(Client.AppName),
                    null,
                    DialogIcon.None,
                    DialogButton.Ok,
                    false
                );
            }
        }
    }
    private async void OnActiveDocumentChanged(object? sender, EventArgs args) {
        OrchestratorSource1 = _documentCommands.GetActiveDocument();
    }

    private async void OnDefaultDocumentChanged(object? sender, EventArgs args) {
        OrchestratorSource2 = _documentCommands.GetDefaultDocument();
    }

    [RelayCommand]
    public async Task AddFile() {
        IReadOnlyList<IStorageFile>? selectedFiles = await _filePicker.OpenFilesAsync(
            null,
            LocalizationManager.GetDefaultInstance().Translate(Client.File.Open.Title),
            ImageFormats.BuildFilePickerTypes(
                false,
                true,
                true
            ).AsReadOnly(),
            true
        );

        // A cancelled picker, which gives null or an empty list, does nothing.
        if (selectedFiles?.Any() == true) {
            bool problem = false;
            Exception? firstError = null;
            foreach (IStorageFile file in selectedFiles) {
                try {
                    _ = await TryAddFile(file);
                } catch (Exception ex) {
                    problem = true;
                    // Only the first exception's message reaches the dialog.
                    firstError ??= ex;
                }
            }

            if (problem) {
                _ = await _messageBox.ChooseAsync(
                    LocalizationManager.GetDefaultInstance().Translate(Client.Orchestrator.ErrorCantAddFile.Title),
                    LocalizationManager.GetDefaultInstance().Translate(Client.Orchestrator.ErrorCantAddFile.Title),
                    firstError?.Message,
                    DialogIcon.None,
                    DialogButton.Ok,
                    false
                );
            }
        }
    }

    [RelayCommand]
    public async Task RemoveFile(ImageItemViewModel? fileToRemove) {
        // A null item or one not in the list returns here, before any document slot is touched.
        if (!Files.Contains(fileToRemove!)) {
            return;
        }

        Files.Remove(fileToRemove!);
        // Compares by reference. The active and default slots are cleared separately, so a file
        // held in both leaves both empty.
        if (_documentCommands.GetActiveDocument() == fileToRemove!.BackingSource) {
            await _documentCommands.SetActiveDocument(null);
        }
        if (_documentCommands.GetDefaultDocument() == fileToRemove!.BackingSource) {
            await _documentCommands.SetDefaultDocument(null);
        }
    }


    /// <summary>
    /// Returns false for a duplicate path. Load and conversion exceptions are not caught here but
    /// reach the caller, which counts them as problems.
    /// </summary>
    public async Task<bool> TryAddFile(IStorageFile storageFile) {
        using Stream stream = await storageFile.OpenReadAsync();

        // The stream is disposed when the method returns, after the bitmap has been read.
        Bitmap bitmap = await ImageConverter2.LoadBitmapAsync(
            stream,
            null,
            true,
            default
        );
        UMat umat = await ImageConversions.BitmapToUMatAsync(
            bitmap,
            4,
            default
        );

        var imageData = _imageDataFactory(umat,
            storageFile.TryGetLocalPath() ?? storageFile.Path.ToString(),
            Client.X
        );
        var file = _fileFactory(imageData);

        // The check runs after the image is loaded and wrapped. Paths are compared
        // case-sensitively except on Windows and macOS, so C:\A.png and c:\a.png count as the same
        // file on Windows.
        if (Files.Any(f => string.Equals(f.DisplayPath, imageData.DisplayPath, PlatformChecks.IsNotWindowsOrMacOS() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))) {
            return false;
        }

        Files.Add(file);
        // The first file fills the active slot and the second fills the default slot. A third file
        // fills neither while both slots are set.
        if (_documentCommands.GetActiveDocument() == null) {
            await _documentCommands.SetActiveDocument(file.BackingSource);
        } else if (_documentCommands.GetDefaultDocument() == null) {
            await _documentCommands.SetDefaultDocument(file.BackingSource);
        }

        return true;
    }

    /// <summary>
    /// Generated hook for SelectedFile; clearing the selection sets the current document to null.
    /// </summary>
    async partial void OnSelectedFileChanged(ImageItemViewModel? oldValue, ImageItemViewModel? newValue) {
        await _documentCommands.SetCurrentDocument(newValue?.BackingSource);
    }

    [RelayCommand]
    public async Task SetFileAsSource1(ImageItemViewModel? fileToRemove) {
        // A null parameter clears the active document.
        await _documentCommands.SetActiveDocument(fileToRemove?.BackingSource);
    }

    [RelayCommand]
    public async Task SetFileAsSource2(ImageItemViewModel? fileToRemove) {
        // A null parameter clears the default document.
        await _documentCommands.SetDefaultDocument(fileToRemove?.BackingSource);
    }

    /// <summary>
    /// Call this whenever the clipboard may have changed. Setting CanPaste also re-evaluates
    /// PasteImageCommand.
    /// </summary>
    public async Task RefreshCanPaste() {
        IClipboard? clipboard = _clipboard.GetClipboard();
        if (clipboard == null) {
            CanPaste = false;
            return;
        }

        Bitmap? image = await clipboard.TryGetBitmapAsync();
        if (image == null) {
            CanPaste = false;
            return;
        }

        CanPaste = true;
    }

    [RelayCommand(CanExecute = nameof(CanPaste))]
    public async Task PasteImage() {
        // Any exception in reading, converting or adding the image ends the paste without a
        // dialog, unlike the file import paths.
        try {
            IClipboard? clipboard = _clipboard.GetClipboard();
            if (clipboard == null) {
                return;
            }

            Bitmap? image = await clipboard.TryGetBitmapAsync();
            if (image == null) {
                return;
            }

            UMat umat = await ImageConversions.BitmapToUMatAsync(
                image,
                4,
                default
            );

            // A pasted image has no path, and no duplicate check is made. Pasting the same image
            // twice adds two items.
            var imageData = _imageDataFactory(umat,
                null!,
                Client.Editor.SaveSelection.DialogTitle
            );
            var file = _fileFactory(imageData);

            Files.Add(file);
            // Uses the same slot rule as TryAddFile: active first, then default.
            if (_documentCommands.GetActiveDocument() == null) {
                await _documentCommands.SetActiveDocument(file.BackingSource);
            } else if (_documentCommands.GetDefaultDocument() == null) {
                await _documentCommands.SetDefaultDocument(file.BackingSource);
            }
        } catch (Exception) {
        }
    }
}
