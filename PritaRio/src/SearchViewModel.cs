/*
 * Finds duplicate or similar images in a chosen folder and lists them as clusters of thumbnails.
 * The user picks a folder by dialog or by drop, may pick a reference image, and selects a mode
 * index. SearchAsync checks the license state, then dispatches on the mode to one of five methods.
 * Each of those hands a grouping function to RunSearchAsync, which gathers the image files, runs
 * the grouping off the UI thread and builds cluster view models into _allClusters. ShowClusters
 * then copies into Clusters the clusters that ShowUnmatched allows. IsBusy and _searchCts are
 * shared by the search, CancelSearch and ClearResults, and the generated change handlers keep the
 * path texts and mode flags in step with their sources.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class SearchViewModel : ObservableModel
{
    /// <summary>
    /// Receives the images the user sends on through AddToFilesAsync.
    /// </summary>
    private FileImportViewModel _fileImport;
    private readonly IDialogService _dialogService;
    private readonly IFilePicker _filePicker;
    private readonly IStateHolder _stateHolder;
    /// <summary>
    /// Called once per group in RunSearchAsync, so each cluster is a new instance.
    /// </summary>
    private readonly Func<ClusterListViewModel> _clusterFactory;
    /// <summary>
    /// Called once per image of every group, giving each result its own item.
    /// </summary>
    private readonly Func<ImageItemViewModel3> _imageItemFactory;
    /// <summary>
    /// Non-null only while RunSearchAsync runs; its finally block disposes it and sets it back to
    /// null.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Mirrors SelectedSearchModeIndex cast to SearchMode; SearchAsync dispatches on this value.
    /// </summary>
    private SearchMode _currentSearchMode;

    [ObservableProperty]
    private ObservableCollection<ClusterListViewModel> _clusters = new();

    /// <summary>
    /// Every cluster of the last search, unmatched ones included; Clusters shows the part of it
    /// that ShowUnmatched allows.
    /// </summary>
    private readonly List<ClusterListViewModel> _allClusters = new();

    [ObservableProperty]
    private IStorageFolder? _folder;

    [ObservableProperty]
    private string? _folderPath;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isKindOfExactMode;

    [ObservableProperty]
    private bool _isModeFindExactDataMatches;

    [ObservableProperty]
    private bool _isModeFindExactFileMatches;

    [ObservableProperty]
    private bool _isModeFindSimilarAccurate;

    [ObservableProperty]
    private bool _isModeFindSimilarFast;

    [ObservableProperty]
    private bool _isModeFindSimilarToReference;

    [ObservableProperty]
    private Bitmap? _referenceImage;

    [ObservableProperty]
    private IStorageFile? _referenceImageFile;

    [ObservableProperty]
    private string? _referenceImageDisplayText;

    /// <summary>
    /// Cast straight to SearchMode, so the order of the mode choices must match the enum's
    /// underlying values.
    /// </summary>
    [ObservableProperty]
    private int _selectedSearchModeIndex;

    [ObservableProperty]
    private bool _showUnmatched = true;

    /// <summary>
    /// Read by the similar and reference modes when their search runs; the two exact modes pass 100
    /// instead and ignore it.
    /// </summary>
    [ObservableProperty]
    private double _similarityThresholdPercent = 70d;

    /// <summary>
    /// Read at every folder during collection, so it decides whether nested folders are searched.
    /// </summary>
    [ObservableProperty]
    private bool _subdirectories;

    private AsyncRelayCommand<List<IStorageItem>>? _handleSearchFolderDroppedCommand;
    private RelayCommand? _cancelCommand;
    private RelayCommand? _clearCommand;

    /// <summary>
    /// Each dependency is checked, so a null argument fails here and not later inside a command.
    /// </summary>
    public SearchViewModel(FileImportViewModel fileImport, IDialogService dialogService, IFilePicker filePicker, IStateHolder stateHolder, Func<ClusterListViewModel> clusterFactory, Func<ImageItemViewModel3> imageItemFactory)
    {
        _fileImport = fileImport ?? throw new ArgumentNullException(nameof(fileImport));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _stateHolder = stateHolder ?? throw new ArgumentNullException(nameof(stateHolder));
        _clusterFactory = clusterFactory ?? throw new ArgumentNullException(nameof(clusterFactory));
        _imageItemFactory = imageItemFactory ?? throw new ArgumentNullException(nameof(imageItemFactory));

        // SelectedSearchModeIndex still holds its default here, and the generated change handler
        // does not run for an initial value. These lines therefore set the mode and flags the same
        // way OnSelectedSearchModeIndexChanged does.
        SetCurrentImageSearchMode((SearchMode)SelectedSearchModeIndex);
        IsModeFindSimilarAccurate = CurrentImageSearchMode() == SearchMode.FindSimilarAccurate;
        IsModeFindSimilarFast = CurrentImageSearchMode() == SearchMode.FindSimilarFast;
        IsModeFindSimilarToReference = CurrentImageSearchMode() == SearchMode.FindSimilarToReference;
        IsModeFindExactDataMatches = CurrentImageSearchMode() == SearchMode.FindExactDataMatches;
        IsModeFindExactFileMatches = CurrentImageSearchMode() == SearchMode.FindExactFileMatches;
        IsKindOfExactMode = CurrentImageSearchMode() == SearchMode.FindExactDataMatches || CurrentImageSearchMode() == SearchMode.FindExactFileMatches;
    }

    /// <summary>
    /// Created on first access and cached, so bindings always get the same command instance.
    /// </summary>
    public IAsyncRelayCommand<List<IStorageItem>> HandleSearchFolderDroppedCommand =>
        _handleSearchFolderDroppedCommand ??= new AsyncRelayCommand<List<IStorageItem>>(HandleFolderDroppedAsync);

    public IRelayCommand CancelCommand => _cancelCommand ??= new RelayCommand(CancelSearch);

    public IRelayCommand ClearCommand => _clearCommand ??= new RelayCommand(ClearResults);

    /// <summary>
    /// Only the first dropped folder is used; dropped files are ignored, and a drop without a
    /// folder changes nothing.
    /// </summary>
    public async Task HandleFolderDroppedAsync(List<IStorageItem> items)
    {
        try
        {
            IStorageFolder? folder = items.OfType<IStorageFolder>().FirstOrDefault();

            if (folder is not null)
            {
                Folder = folder;
                // Removes results that came from the previous folder; setting Folder also
                // refreshes FolderPath through OnFolderChanged.
                Clusters.Clear();
            }
        }
        catch (Exception)
        {
            await _dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529743)),
                null, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    private SearchMode CurrentImageSearchMode()
    {
        return _currentSearchMode;
    }

    private void SetCurrentImageSearchMode(SearchMode mode)
    {
        _currentSearchMode = mode;
    }

    [RelayCommand]
    public async Task AddToFilesAsync(ImageItemViewModel3 item)
    {
        if (item.File is null)
            return;

        await _fileImport.TryAddFile(item.File);
    }

    /// <summary>
    /// Only signals the token. RunSearchAsync sees the cancellation, and its finally block clears
    /// IsBusy and the token source.
    /// </summary>
    public void CancelSearch()
    {
        if (IsBusy && _searchCts is not null)
        {
            _searchCts.Cancel();
        }
    }

    /// <summary>
    /// Ignored during a search. Setting Folder and ReferenceImageFile to null also empties
    /// FolderPath and ReferenceImageDisplayText through their change handlers.
    /// </summary>
    public void ClearResults()
    {
        if (IsBusy)
            return;

        Clusters.Clear();
        Folder = null;
        ReferenceImage = null;
        ReferenceImageFile = null;
    }

    [RelayCommand]
    public async Task OpenFolderAsync()
    {
        try
        {
            IReadOnlyList<IStorageFolder> result = await _filePicker.OpenFoldersAsync(null,
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529711)), false);
            // When the picker returns no folder, the current folder and results stay as they are.
            IStorageFolder? storageFolder = result.FirstOrDefault();

            if (storageFolder is not null)
            {
                Folder = storageFolder;
                Clusters.Clear();
            }
        }
        catch (Exception)
        {
            await _dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529743)),
                null, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    [RelayCommand]
    public async Task OpenReferenceAsync()
    {
        try
        {
            IReadOnlyList<FilePickerFileType> fileTypes = ImageFormats.BuildFilePickerTypes(false, true, true).AsReadOnly();
            IReadOnlyList<IStorageFile> openFileResult = await _filePicker.OpenFilesAsync(null,
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529711)),
                fileTypes, false);
            IStorageFile? storageFile = openFileResult.FirstOrDefault();

            if (storageFile is not null)
            {
                // The stream is disposed once the bitmap has loaded. ReferenceImage and
                // ReferenceImageFile are set only after a successful load, so a failure keeps the
                // previous reference and shows the error dialog.
                using (Stream stream = storageFile.OpenReadAsync().GetAwaiter().GetResult())
                {
                    // Loads the preview with the same 256 and true arguments that RunSearchAsync
                    // uses for cluster thumbnails.
                    Bitmap open = await ImageConverter2.LoadBitmapAsync(stream, 256, true, default);
                    ReferenceImage = open;
                    ReferenceImageFile = storageFile;
                }
            }
        }
        catch (Exception)
        {
            await _dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529743)),
                null, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    [RelayCommand]
    public void ToggleShowUnmatched()
    {
        ShowUnmatched = !ShowUnmatched;
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        (LicenseType licenseType, ActivationState activationState) = _stateHolder.GetStates();

        // Without a license or an active activation, a TypeIdentity message is sent and no search
        // starts. This check comes before the busy and folder checks.
        if (licenseType == LicenseType.None || activationState != ActivationState.Active)
        {
            WeakReferenceMessenger.Default.Send(new TypeIdentity());
            return;
        }

        if (IsBusy || Folder is null)
            return;

        // A mode value that matches none of these branches does nothing.
        if (CurrentImageSearchMode() == SearchMode.FindSimilarAccurate)
            await FindSimilarAccurateAsync();
        else if (CurrentImageSearchMode() == SearchMode.FindSimilarFast)
            await FindSimilarFastAsync();
        else if (CurrentImageSearchMode() == SearchMode.FindSimilarToReference)
            await SearchSimilarToReference();
        else if (CurrentImageSearchMode() == SearchMode.FindExactDataMatches)
            await FindDataImagesAsync();
        else if (CurrentImageSearchMode() == SearchMode.FindExactFileMatches)
            await FindFileMatchesAsync();
    }

    /// <summary>
    /// Groups look-alike images by structure, palette, features and hash.
    /// </summary>
    public Task FindSimilarAccurateAsync()
    {
        return RunSearchAsync((files, ct) =>
            new SimilarityClusterer(new ImageComparer(), SimilarityThresholdPercent).StitchAsync(files, null, ct));
    }

    /// <summary>
    /// Groups look-alike images by hash and colour signature, comparing only files that share a
    /// hash bucket.
    /// </summary>
    public Task FindSimilarFastAsync()
    {
        var similarityService = new ImageSimilarityService();
        // One ImageSimilarityService instance is shared by the FileClusterer and its inner
        // SimilarityClusterer.
        return RunSearchAsync((files, ct) =>
            new FileClusterer(similarityService, new SimilarityClusterer(similarityService, SimilarityThresholdPercent)).StitchAsync(files, null, ct));
    }

    /// <summary>
    /// One group: the reference image followed by the folder's images that resemble it.
    /// </summary>
    public Task SearchSimilarToReference()
    {
        // Without a reference file, this returns at once, before IsBusy is set or results are
        // cleared.
        if (ReferenceImageFile is not { } reference)
            return Task.CompletedTask;

        // The collection expression wraps the single ranked list as the only group.
        return RunSearchAsync(async (files, ct) =>
            [await new FileScoreRanker(new ImageComparer(), SimilarityThresholdPercent).RankFilesAsync(reference, files, null, null, ct)]);
    }

    /// <summary>
    /// Groups images whose pixels are identical, whatever their file format.
    /// </summary>
    public Task FindDataImagesAsync()
    {
        // Passes 100 rather than SimilarityThresholdPercent, so the threshold setting has no
        // effect in this mode.
        return RunSearchAsync((files, ct) =>
            new SimilarityClusterer(new ImageHashComparer(), 100d).StitchAsync(files, null, ct));
    }

    /// <summary>
    /// Groups files whose bytes are identical.
    /// </summary>
    public Task FindFileMatchesAsync()
    {
        return RunSearchAsync((files, ct) =>
            new SimilarityClusterer(new FileSimilarityMetric(), 100d).StitchAsync(files, null, ct));
    }

    /// <summary>
    /// Runs one search over the folder's images while IsBusy is set, and turns its groups into
    /// clusters. Cancelling keeps the previous results cleared; a folder with no images and any
    /// failure end in the error message.
    /// </summary>
    private async Task RunSearchAsync(Func<IReadOnlyList<IStorageFile>, CancellationToken, Task<List<List<ScaleContext>>>> search)
    {
        IsBusy = true;
        _searchCts = new CancellationTokenSource();
        CancellationToken ct = _searchCts.Token;
        // Both lists are emptied before the work starts, so a cancelled or failed search shows no
        // results.
        Clusters.Clear();
        _allClusters.Clear();

        try
        {
            List<IStorageFile> files = [];
            await CollectImageFilesAsync(Folder!, files, ct);
            // An empty folder is turned into an exception so that it reaches the same error dialog
            // as other failures.
            if (files.Count == 0)
                throw new FileNotFoundException();

            // Grouping runs on the thread pool. Each inner list becomes one cluster, in the order
            // returned.
            List<List<ScaleContext>> groups = await Task.Run(() => search(files, ct), ct);

            foreach (List<ScaleContext> group in groups)
            {
                ClusterListViewModel cluster = _clusterFactory();
                foreach (ScaleContext context in group)
                {
                    ImageItemViewModel3 item = _imageItemFactory();
                    item.File = context.GetSource().File;
                    // The score from the ScaleContext is stored as the item's similarity
                    // percentage.
                    item.SimilarityPercent = context.GetScale();
                    item.Image = await ImageConverter2.LoadBitmapAsync(item.File, 256, true, ct);
                    cluster.Items.Add(item);
                }

                // A cluster is named after its best-scoring image until the user renames it.
                cluster.Title = cluster.Items.FirstOrDefault()?.FormattedDisplayText;
                // Count is set once here; it does not follow later changes to Items.
                cluster.Count = cluster.Items.Count;
                _allClusters.Add(cluster);
            }

            // Clusters are filled only here, after every group is built, so a cancellation during
            // thumbnail loading leaves the list empty.
            ShowClusters();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            await _dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628529743)),
                null, DialogIcon.None, DialogButton.Ok, false);
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so CancelSearch cannot reach a
            // disposed source and IsBusy never stays set.
            _searchCts.Dispose();
            _searchCts = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Walks the folder depth-first and appends to the shared list in enumeration order. Files with
    /// unsupported extensions are skipped, and subfolders are entered only while Subdirectories is
    /// true. The token stops the enumeration between items.
    /// </summary>
    private async Task CollectImageFilesAsync(IStorageFolder folder, List<IStorageFile> files, CancellationToken ct)
    {
        await foreach (IStorageItem item in folder.GetItemsAsync().WithCancellation(ct))
        {
            if (item is IStorageFile file && ImageFormats.IsSupportedExtension(file.Name))
                files.Add(file);
            else if (item is IStorageFolder subfolder && Subdirectories)
                await CollectImageFilesAsync(subfolder, files, ct);
        }
    }

    /// <summary>
    /// A cluster of one image is an unmatched image, listed only while ShowUnmatched is on.
    /// </summary>
    private void ShowClusters()
    {
        // Rebuilds from _allClusters and keeps its order. For example, with clusters of 3, 1 and 2
        // images and ShowUnmatched off, only the 3-image and 2-image clusters appear.
        Clusters.Clear();
        foreach (ClusterListViewModel cluster in _allClusters.Where(cluster => ShowUnmatched || cluster.Items.Count > 1))
            Clusters.Add(cluster);
    }

    partial void OnShowUnmatchedChanged(bool value)
    {
        // Toggling the setting re-filters the stored clusters without running the search again.
        ShowClusters();
    }

    partial void OnFolderChanged(IStorageFolder? oldValue, IStorageFolder? newValue)
    {
        // Prefers the local path and falls back to the URI's local path; a null folder gives a
        // null text.
        FolderPath = newValue?.TryGetLocalPath() ?? newValue?.Path.LocalPath;
    }

    partial void OnReferenceImageFileChanged(IStorageFile? oldValue, IStorageFile? newValue)
    {
        ReferenceImageDisplayText = newValue?.TryGetLocalPath() ?? newValue?.Path.LocalPath;
    }

    partial void OnSelectedSearchModeIndexChanged(int oldValue, int newValue)
    {
        // Leaving reference mode drops the chosen reference image, so it must be picked again
        // after switching back.
        if (newValue != (int)SearchMode.FindSimilarToReference)
        {
            ReferenceImage = null;
            ReferenceImageFile = null;
        }

        SetCurrentImageSearchMode((SearchMode)newValue);
        // At most one of these mode flags is true. For an index equal to FindExactFileMatches,
        // IsModeFindExactFileMatches and IsKindOfExactMode become true and the other flags false.
        IsModeFindSimilarAccurate = CurrentImageSearchMode() == SearchMode.FindSimilarAccurate;
        IsModeFindSimilarFast = CurrentImageSearchMode() == SearchMode.FindSimilarFast;
        IsModeFindSimilarToReference = CurrentImageSearchMode() == SearchMode.FindSimilarToReference;
        IsModeFindExactDataMatches = CurrentImageSearchMode() == SearchMode.FindExactDataMatches;
        IsModeFindExactFileMatches = CurrentImageSearchMode() == SearchMode.FindExactFileMatches;
        IsKindOfExactMode = CurrentImageSearchMode() == SearchMode.FindExactDataMatches || CurrentImageSearchMode() == SearchMode.FindExactFileMatches;
    }
}
