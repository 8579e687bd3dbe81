/*
 * Drives a two-sided image comparison. Each side picks a kind by index (0 Table, 1 SVG, 2 TwoD),
 * and that kind decides where the side's document source comes from: the active document, the
 * default document, or the Source of an IOwnerSource resolved from the DryIoc container by the
 * selected comparison item's service key. Setting a side's source re-subscribes to that source's
 * dirty notifications and reloads FirstImage or SecondImage, and once both images exist the export
 * command can run. The handlers cascade: index sets kind, kind sets item and source, item resolves
 * the comparison, and the comparison sets source and settings context. Each kind handler also
 * moves the other side off a shared Table or SVG kind.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PritaRio;

/// <summary>
/// Comparison view and view model for interacting with comparing two images and selecting a comparison method.
/// </summary>
internal sealed partial class ComparisonViewModel2 : ObservableModel
{
    /// <summary>
    /// Container used only to resolve IOwnerSource instances by the ServiceKey of the selected
    /// comparison item.
    /// </summary>
    protected readonly IContainer container;

    /// <summary>
    /// Called once per ResourceMap entry in the constructor to build ComparisonItems.
    /// </summary>
    protected Func<ServiceInfoViewModel> comparisonItemFactory;
    /// <summary>
    /// Called once per export run to create the dialog that hosts the exporter and its cancel
    /// command.
    /// </summary>
    protected Func<CommandViewModel> progressDialogFactory;

    /// <summary>
    /// Viewer list as injected; the constructor copies it into Viewers.
    /// </summary>
    [ObservableProperty]
    protected IEnumerable<ITitled> viewerViewModels;
    /// <summary>
    /// Shows the error dialog when an export throws.
    /// </summary>
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Supplies the save target for exports.
    /// </summary>
    private readonly IFilePicker _filePicker;
    /// <summary>
    /// Gives the license type and activation state that export checks before opening the file
    /// picker.
    /// </summary>
    private readonly IStateHolder _stateHolder;
    /// <summary>
    /// Receives the information notice written after a finished export.
    /// </summary>
    private readonly ILogWriter _logWriter;
    /// <summary>
    /// Supplies the active and default documents and raises their change events, which Table and
    /// SVG sides follow.
    /// </summary>
    private readonly IDocumentCommands _documentCommands;

    /// <inheritdoc cref="SourceSelectionViewModel"/>
    [ObservableProperty]
    protected SourceSelectionViewModel firstPropertiesContext;

    /// <inheritdoc cref="SourceSelectionViewModel"/>
    [ObservableProperty]
    protected SourceSelectionViewModel secondPropertiesContext;

    /// <summary>
    /// Available comparison methods.
    /// </summary>
    [ObservableProperty]
    protected ObservableCollection<ServiceInfoViewModel> comparisonItems;

    /// <summary>
    /// Gets the selected comparison method.
    /// </summary>
    [ObservableProperty]
    protected IOwnerSource? selectedComparison;

    /// <summary>
    /// First comparison item source.
    /// </summary>
    [ObservableProperty]
    protected IDocumentItem? firstSource;

    /// <summary>
    /// First comparison item.
    /// </summary>
    [ObservableProperty]
    protected ServiceInfoViewModel? firstComparisonItem;

    /// <summary>
    /// First comparison item index.
    /// </summary>
    [ObservableProperty]
    protected int firstComparisonItemIndex = -1;
    
    /// <summary>
    /// First comparison article.
    /// </summary>
    [ObservableProperty]
    protected IOwnerSource? firstComparison;
    
    /// <summary>
    /// First image to compare.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExportComparison))]
    protected Bitmap? firstImage;

    /// <inheritdoc cref="FirstImage"/>
    [ObservableProperty]
    protected int firstMetaIndex;

    /// <summary>
    /// First image kind.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirstComparisonSettingsIsVisible))]
    protected ComparisonKind? firstKind;

    /// <summary>
    /// First image kind index.
    /// </summary>
    [ObservableProperty]
    protected int? firstKindIndex;

    /// <summary>
    /// First image comparison settings context (only for comparison viewer).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirstComparisonSettingsIsVisible))]
    protected IOwnerHolder? firstComparisonSettingsContext;

    #region Second Comparison

    /// <summary>
    /// Second comparison item source.
    /// </summary>
    [ObservableProperty]
    protected IDocumentItem? secondSource;

    /// <summary>
    /// Second comparison item.
    /// </summary>
    [ObservableProperty]
    protected ServiceInfoViewModel? secondComparisonItem;

    /// <summary>
    /// Second comparison item index.
    /// </summary>
    [ObservableProperty]
    protected int secondComparisonItemIndex = -1;
    
    /// <summary>
    /// Second comparison article.
    /// </summary>
    [ObservableProperty]
    protected IOwnerSource? secondComparison;

    /// <summary>
    /// Second image to compare.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanExportComparison))]
    protected Bitmap? secondImage;

    /// <inheritdoc cref="SecondImage"/>
    [ObservableProperty]
    protected int secondMetaIndex;

    /// <summary>
    /// Second image kind.
    /// </summary>    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecondComparisonSettingsIsVisible))]
    protected ComparisonKind? secondKind;

    /// <summary>
    /// Second image kind index.
    /// </summary>
    [ObservableProperty]
    protected int? secondKindIndex;

    /// <summary>
    /// Second image comparison settings context (only for comparison viewer).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecondComparisonSettingsIsVisible))]
    protected IOwnerHolder? secondComparisonSettingsContext;
    
    #endregion

    /// <summary>
    /// Available viewers.
    /// </summary>
    [ObservableProperty]
    protected ObservableCollection<ITitled> viewers;

    /// <summary>
    /// Gets the selected default viewer.
    /// </summary>
    [ObservableProperty]
    protected ITitled selectedViewer;

    /// <summary>
    /// Initializes a new instance of the <see cref="ComparisonViewModel2"/> class.
    /// </summary>
    /// <param name="container">DryIoC container for dependency injection to resolve the comparison article.</param>
    /// <param name="firstPropertiesContext">Context for properties of the first image.</param>
    /// <param name="secondPropertiesContext">Context for properties of the second image.</param>
    /// <param name="comparisonItemFactory">Factory function to create new instances of a comparison item.</param>
    /// <param name="progressDialogFactory">Factory function to create new instances of the progress dialog.</param>
    public ComparisonViewModel2(
        IContainer container,
        SourceSelectionViewModel firstPropertiesContext,
        SourceSelectionViewModel secondPropertiesContext,
        Func<ServiceInfoViewModel> comparisonItemFactory,
        Func<CommandViewModel> progressDialogFactory,
        IEnumerable<ITitled> viewerViewModels,
        IDialogService dialogService,
        IFilePicker filePicker,
        IStateHolder stateHolder, ILogWriter logWriter, IDocumentCommands documentCommands)
    {
        // Every dependency is required; a null argument throws ArgumentNullException before any
        // handler is registered.
        this.container = container ?? throw new ArgumentNullException(nameof(container));
        this.FirstPropertiesContext = firstPropertiesContext ?? throw new ArgumentNullException(nameof(firstPropertiesContext));
        this.SecondPropertiesContext = secondPropertiesContext ?? throw new ArgumentNullException(nameof(secondPropertiesContext));
        this.comparisonItemFactory = comparisonItemFactory ?? throw new ArgumentNullException(nameof(comparisonItemFactory));
        this.progressDialogFactory = progressDialogFactory ?? throw new ArgumentNullException(nameof(progressDialogFactory));
        this.viewerViewModels = viewerViewModels ?? throw new ArgumentNullException(nameof(viewerViewModels));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _filePicker = filePicker ?? throw new ArgumentNullException(nameof(filePicker));
        _stateHolder = stateHolder ?? throw new ArgumentNullException(nameof(stateHolder));
        _logWriter = logWriter ?? throw new ArgumentNullException(nameof(logWriter));
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));

        // One item per ResourceMap entry: the key becomes ServiceKey, which the comparison item
        // handlers later pass to the container, and the translated value becomes the title.
        ComparisonItems = [];
        foreach (var comparisonItem in ResourceMap.GetKeyMap())
        {
            var context = this.comparisonItemFactory();
            context.ServiceKey = comparisonItem.Key;
            context.Title = LocalizationManager.GetDefaultInstance().Translate(comparisonItem.Value);
            ComparisonItems.Add(context);
        }

        Viewers = [];
        foreach (var viewer in viewerViewModels)
        {
            Viewers.Add(viewer);
        }

        // FirstOrDefault gives null when no viewer is an AnnotationViewModel; the null-forgiving
        // operator does not change that.
        SelectedViewer = Viewers.FirstOrDefault(vwr => vwr is AnnotationViewModel)!;

        // From here on, Table sides follow the active document and SVG sides follow the default
        // document.
        _documentCommands.AddActiveDocumentChangedHandler(OnActiveDocumentChanged);
        _documentCommands.AddDefaultDocumentChangedHandler(OnDefaultDocumentChanged);
        
        // Both indexes start as null, so these assignments are real changes and run the kind
        // handlers: the first side becomes Table with the active document, then the second becomes
        // SVG with the default document. Because the kinds differ, neither handler forces the
        // other side to move.
        this.FirstKindIndex = 0;
        this.SecondKindIndex = 1;
    }

    /// <summary>
    /// Gets a value indicating whether the comparison can be exported (i.e., both images are loaded).
    /// </summary>
    public bool CanExportComparison => FirstImage is not null && SecondImage is not null;

    /// <summary>
    /// Attaches the given source to the selected comparison, if any.
    /// </summary>
    /// <param name="source">Source to attach.</param>
    protected async Task ApplySourceToComparisonAsync(IDocumentItem source)
    {
        // With no selected comparison there is nothing to attach to, so the call returns at once.
        if (this.SelectedComparison is null)
        {
            return;
        }

        // Any exception from AttachSource is caught and dropped, so the caller gets no sign of
        // failure.
        try
        {
            await this.SelectedComparison.AttachSource(source);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Export the current comparison with images.
    /// </summary>
    /// <param name="token">Cancellation of export</param>
    [RelayCommand(IncludeCancelCommand = true)]
    public async Task ExportComparisonAsync(CancellationToken token)
    {
        // Both images are needed; this repeats the CanExportComparison check in case the command
        // runs anyway.
        if (this.FirstImage is null || this.SecondImage is null)
        {
            return;
        }
        
        // Without a license, or with an activation state other than Active, a TypeIdentity message
        // is sent on the default messenger and export stops before any file is picked.
        var (licenseType, activationState) = _stateHolder.GetStates();
        if (licenseType is LicenseType.None || activationState is not ActivationState.Active)
        {
            WeakReferenceMessenger.Default.Send(new TypeIdentity());
            return;
        }
        
        try
        {
            // Offered file types, in order: all files, JPEG, then PNG.
            var extensions = new List<FilePickerFileType>
            {
                new(LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.AllFilesType"))
                {
                    Patterns = new List<string> {"*.*"}.AsReadOnly()
                }
            };

            // On Windows the JPEG type carries the single pattern string "*.jpg;*.jpeg"; on other
            // systems only "*.jpg". The exporter choice below uses the same split.
            if (OperatingSystem.IsWindows())
            {
                extensions.Add(new FilePickerFileType("Bitmap Image (JPEG)")
                {
                    Patterns = new List<string> { "*.jpg;*.jpeg" }.AsReadOnly()
                });
            }
            
            
            if (!OperatingSystem.IsWindows())
            {
                extensions.Add(new FilePickerFileType("Bitmap Image (JPEG)")
                {
                    Patterns = new List<string> { "*.jpg" }.AsReadOnly()
                });
            }
            
            extensions.Add(new FilePickerFileType(LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.BitmapImageType"))
            {
                Patterns = new List<string> { "*.png" }.AsReadOnly()
            });
            
            // A null result means the user closed the picker, and export ends quietly.
            var file = await _filePicker.SaveFileAsync(
                null,
                LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.Title"),
                null,
                extensions.AsReadOnly(),
                true);
            
            if (file is null)
            {
                return;
            }

            var progressDialog = this.progressDialogFactory();
            
            progressDialog.Text = LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.TextProcess");
            // The cancel command generated by IncludeCancelCommand is what cancels the token of
            // this command.
            progressDialog.CancelCommand = this.ExportComparisonCancelCommand;
            // The delegate receives the dialog's token (cToken), and that token is what the
            // exporter gets.
            await progressDialog.RunAsync(async (cToken) =>
            {
                IImageComparer comparer;
                // The exporter is chosen from the file extension. On Windows, .jpg or .jpeg gives
                // TransitionVideoExporter; elsewhere only .jpg does. Everything else, including
                // .png, or "out.jpeg" on Linux, gives AnimatedGifExporter.
                if (OperatingSystem.IsWindows() && (file.Path.LocalPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || file.Path.LocalPath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)))
                {
                    comparer = new TransitionVideoExporter();
                }
                else if(!OperatingSystem.IsWindows() && file.Path.LocalPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                {
                    comparer = new TransitionVideoExporter();
                }
                else
                {
                    comparer = new AnimatedGifExporter();
                }
                
                var comparison = comparer.CompareImagesAsync(
                    this.FirstImage, 
                    this.SecondImage,
                    file.Path.LocalPath,
                    12,
                    TimeSpan.FromSeconds(1.2),
                    true,
                    cToken
                );
                var result = await comparison;

                // A failed result is turned into an exception carrying the first reason's message,
                // so the catch below shows it in the error dialog.
                if (result.IsFailed)
                {
                    throw new Exception(result.Reasons.First().Message);
                }
            }, token);

            // Reached only after RunAsync returns without throwing.
            _logWriter.WriteLog(LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.MessageBox"), null, true, null, NotificationKind.Information, null);
        }
        catch (Exception ex)
        {
            // Any exception from the picker, the dialog or the exporter ends here and is shown
            // with its message.
            await this._dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate("Comparison.Export.ErrorTitle"),
                LocalizationManager.GetDefaultInstance().Translate("General.AfterError"),
                ex.Message,
                DialogIcon.Error,
                DialogButton.Ok,
                false);
        }
    }

    /// <summary>
    /// Gets a value indicating whether the first comparison settings are visible.
    /// </summary>
    public bool FirstComparisonSettingsIsVisible
    {
        get
        {
            // Re-evaluated whenever FirstKind or FirstComparisonSettingsContext changes, through
            // their NotifyPropertyChangedFor attributes.
            return FirstComparisonSettingsContext is not null && FirstKind == ComparisonKind.TwoD;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the second comparison settings are visible.
    /// </summary>
    public bool SecondComparisonSettingsIsVisible
    {
        get
        {
            // Same rule as the first side: a settings context must exist and the kind must be
            // TwoD.
            return SecondComparisonSettingsContext is not null && SecondKind == ComparisonKind.TwoD;
        }
    }

    /// <summary>
    /// Each side shows its source's image with the source's transforms applied, and reloads it
    /// whenever that source becomes dirty.
    /// </summary>
    partial void OnFirstSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        // Unsubscribing first stops the replaced source from still reloading FirstImage when it
        // turns dirty.
        oldValue?.RemoveDirtyHandler(OnFirstSourceDirty);
        newValue?.AddDirtyHandler(OnFirstSourceDirty);
        // Loads at once rather than waiting for a dirty event; a null new source sets FirstImage
        // to null.
        OnFirstSourceDirty(newValue, EventArgs.Empty);
    }

    /// <summary>
    /// Mirror of OnFirstSourceChanged for the second side and SecondImage.
    /// </summary>
    partial void OnSecondSourceChanged(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        oldValue?.RemoveDirtyHandler(OnSecondSourceDirty);
        newValue?.AddDirtyHandler(OnSecondSourceDirty);
        OnSecondSourceDirty(newValue, EventArgs.Empty);
    }

    /// <summary>
    /// Runs as an event handler, so nothing awaits it. LoadSourceImageAsync catches its own
    /// exceptions, so only the assignment below can fail here.
    /// </summary>
    private async void OnFirstSourceDirty(object? sender, EventArgs e)
    {
        // Captured before the await so the staleness check below compares against the source this
        // load was started for.
        var source = this.FirstSource;
        var image = await LoadSourceImageAsync(source);
        // A later source may have replaced this one while it loaded; its own load sets the image.
        if (source == this.FirstSource)
        {
            this.FirstImage = image;
        }
    }

    private async void OnSecondSourceDirty(object? sender, EventArgs e)
    {
        var source = this.SecondSource;
        var image = await LoadSourceImageAsync(source);
        // Drops the result if SecondSource changed during the load.
        if (source == this.SecondSource)
        {
            this.SecondImage = image;
        }
    }

    /// <summary>
    /// No source, or one whose image fails to load, gives no image.
    /// </summary>
    private static async Task<Bitmap?> LoadSourceImageAsync(IDocumentItem? source)
    {
        // No source gives no image, which also disables export through CanExportComparison.
        if (source is null)
        {
            return null;
        }

        try
        {
            // No cancellation token is passed, so a started load always runs to completion.
            var result = await source.LoadImageAsync(default);
            // A failed result or a null value is treated the same as no image.
            if (result.IsFailed || result.Value is null)
            {
                return null;
            }

            // The loaded image is disposed when this method returns, after the conversion has been
            // awaited.
            using var image = result.Value;
            return await ImageConversions.UMatToBitmapAsync(image, default);
        }
        catch (Exception)
        {
            // Any exception during load or conversion yields null instead of propagating to the
            // async void dirty handlers.
            return null;
        }
    }

    /// <summary>
    /// Only sides whose kind is Table track the active document; SVG and TwoD sides keep their
    /// sources.
    /// </summary>
    private void OnActiveDocumentChanged(object? sender, EventArgs e)
    {
        if (FirstKind is ComparisonKind.Table)
        {
            this.FirstSource = _documentCommands.GetActiveDocument();
        }

        if (SecondKind is ComparisonKind.Table)
        {
            this.SecondSource = _documentCommands.GetActiveDocument();
        }
    }

    /// <summary>
    /// Only sides whose kind is SVG track the default document.
    /// </summary>
    private void OnDefaultDocumentChanged(object? sender, EventArgs e)
    {
        if (FirstKind is ComparisonKind.SVG)
        {
            this.FirstSource = _documentCommands.GetDefaultDocument();
        }

        if (SecondKind is ComparisonKind.SVG)
        {
            this.SecondSource = _documentCommands.GetDefaultDocument();
        }
    }

    /// <summary>
    /// Swaps the first and second comparison sources.
    /// </summary>
    [RelayCommand]
    public async Task SwapSourcesAsync()
    {
        // All six values are captured before anything is set, because setting a kind index runs
        // handlers that overwrite sources and comparisons on both sides.
        var firstKindIndex = this.FirstKindIndex;
        var firstSource = this.FirstSource;
        var firstComparison = this.FirstComparison;
        var secondKindIndex = this.SecondKindIndex;
        var secondSource = this.SecondSource;
        var secondComparison = this.SecondComparison;

        // Example with first 0 (Table) and second 1 (SVG): setting FirstKindIndex to 1 makes the
        // first side SVG, which forces SecondKindIndex to 0 (Table). The assignment of 0 to
        // SecondKindIndex further down is then no change and runs no handler.
        this.FirstKindIndex = secondKindIndex;
        // For Table and SVG the kind handler already fetched the document, so only a TwoD side
        // gets the other side's source and comparison back, overriding what the TwoD handler
        // picked.
        if (this.FirstKindIndex == 2)
        {
            //only for 2D
            this.FirstSource = secondSource;
            this.FirstComparison = secondComparison;
        }
        this.SecondKindIndex = firstKindIndex;
        // Same restore for the second side when it becomes TwoD.
        if (this.SecondKindIndex == 2)
        {
            //only for 2D
            this.SecondSource = firstSource;
            this.SecondComparison = firstComparison;
        }
    }
    
    /// <summary>
    /// Runs after the field holds the new kind, so handlers called from here already see FirstKind
    /// as newValue.
    /// </summary>
    partial void OnFirstKindChanged(ComparisonKind? oldValue, ComparisonKind? newValue)
    {
        // Clearing the item, if it was set, clears FirstComparison through
        // OnFirstComparisonItemChanged before the active document becomes the source.
        if (newValue is ComparisonKind.Table)
        {
            this.FirstComparisonItem = null;
            this.FirstSource = this._documentCommands.GetActiveDocument();
            // Two Table sides are not allowed: the second side is moved to SVG, and its own
            // handler then loads the default document.
            if (SecondKind is ComparisonKind.Table)
            {
                this.SecondKindIndex = 1;
            }
            this.FirstPropertiesContext.ComparisonSource = null;
        }
        else if (newValue is ComparisonKind.SVG)
        {
            this.FirstComparisonItem = null;
            this.FirstSource = this._documentCommands.GetDefaultDocument();
            // Two SVG sides are not allowed: the second side is moved to Table.
            if (SecondKind is ComparisonKind.SVG)
            {
                this.SecondKindIndex = 0;
            }
            this.FirstPropertiesContext.ComparisonSource = null;
        }
        else if (newValue is ComparisonKind.TwoD)
        {
            // The source is cleared first. Selecting the item with ResourceMap.SecondaryKey
            // resolves a comparison, and OnFirstComparisonChanged then sets FirstSource from that
            // comparison. If that item was already selected, nothing is resolved and the current
            // comparison stays.
            this.FirstSource = null;
            this.FirstComparisonItem = this.ComparisonItems.Where(x => string.Equals(x.ServiceKey, ResourceMap.SecondaryKey)).FirstOrDefault();
            this.FirstPropertiesContext.ComparisonSource = this.FirstComparison?.Source;
        }
        else
        {
            // A null kind, from an index outside 0 to 2, leaves the side without a source.
            this.FirstSource = null;
            this.FirstPropertiesContext.ComparisonSource = null;
        }
        // Set last so the properties context sees the kind only after its ComparisonSource is set.
        FirstPropertiesContext.Kind = newValue;
    }
    
    /// <summary>
    /// FirstKind must already be TwoD; an item chosen under any other kind, or one without a
    /// ServiceKey, clears the comparison.
    /// </summary>
    partial void OnFirstComparisonItemChanged(ServiceInfoViewModel? oldValue, ServiceInfoViewModel? newValue)
    {
        if (FirstKind == ComparisonKind.TwoD && newValue is not null && newValue.ServiceKey is not null)
        {
            // Resolve the comparison plugin from the DI container using its service key
            var service = this.container.Resolve<IOwnerSource>(newValue.ServiceKey);
            // Assigning runs OnFirstComparisonChanged only if the resolved instance differs from
            // the current one.
            this.FirstComparison = service;
        }
        else
        {
            this.FirstComparison = null;
        }
    }
    
    partial void OnFirstComparisonChanged(IOwnerSource? oldValue, IOwnerSource? newValue)
    {
        // Only a TwoD side takes its source from the comparison; Table and SVG sides keep their
        // document.
        if (FirstKind == ComparisonKind.TwoD)
        {
            this.FirstSource = newValue?.Source;
            this.FirstPropertiesContext.ComparisonSource = newValue?.Source;
        }
        
        // Set for any kind, but the settings panel shows only when the kind is TwoD.
        this.FirstComparisonSettingsContext = this.FirstComparison?.SettingsViewModel;

        // The other side's kind sets the new comparison's background source index: Table gives 1
        // and SVG gives 0, for either settings type. Example: second side SVG and a
        // BackgroundSettingsViewModel2 gives index 0. With the other side TwoD or null, nothing is
        // set.
        if (SecondKind == ComparisonKind.Table && FirstComparison?.SettingsViewModel is BackgroundSettingsViewModel2 tableSecond)
        {
            tableSecond.SelectedBackgroundSourceIndex = 1;
        }else if (SecondKind == ComparisonKind.Table && FirstComparison?.SettingsViewModel is BackgroundSettingsViewModel svgSecond)
        {
            svgSecond.SelectedBackgroundSourceIndex = 1;
        }
        else if (SecondKind == ComparisonKind.SVG && FirstComparison?.SettingsViewModel is BackgroundSettingsViewModel2 tableBy)
        {
            tableBy.SelectedBackgroundSourceIndex = 0;
        }else if (SecondKind == ComparisonKind.SVG && FirstComparison?.SettingsViewModel is BackgroundSettingsViewModel svgBy)
        {
            svgBy.SelectedBackgroundSourceIndex = 0;
        }
    }
    
    /// <summary>
    /// A null index, or any value outside 0 to 2, gives a null kind. Setting the same kind again
    /// runs no handler.
    /// </summary>
    partial void OnFirstKindIndexChanged(int? oldValue, int? newValue)
    {
        FirstKind = newValue switch
        {
            0 => ComparisonKind.Table,
            1 => ComparisonKind.SVG,
            2 => ComparisonKind.TwoD,
            _ => null
        };
    }
    
    /// <summary>
    /// Mirror of OnFirstKindChanged for the second side, which also clears SecondComparison
    /// directly in the Table and SVG branches.
    /// </summary>
    partial void OnSecondKindChanged(ComparisonKind? oldValue, ComparisonKind? newValue)
    {
        if (newValue is ComparisonKind.Table)
        {
            this.SecondComparisonItem = null;
            this.SecondSource = this._documentCommands.GetActiveDocument();
            // Two Table sides are not allowed: the first side is moved to SVG (index 1).
            if (FirstKind is ComparisonKind.Table)
            {
                this.FirstKindIndex = 1;
            }
            // Clearing directly drops the comparison and its settings context even when
            // SecondComparisonItem was already null and its handler did not run.
            this.SecondComparison = null;
            this.SecondPropertiesContext.ComparisonSource = null;
        }
        else if (newValue is ComparisonKind.SVG)
        {
            this.SecondComparisonItem = null;
            this.SecondSource = this._documentCommands.GetDefaultDocument();
            // Two SVG sides are not allowed: the first side is moved to Table (index 0).
            if (FirstKind is ComparisonKind.SVG)
            {
                this.FirstKindIndex = 0;
            }
            this.SecondComparison = null;
            this.SecondPropertiesContext.ComparisonSource = null;
        }
        else if (newValue is ComparisonKind.TwoD)
        {
            // As for the first side, SecondSource is filled by OnSecondComparisonChanged once the
            // item with ResourceMap.SecondaryKey resolves a comparison.
            this.SecondSource = null;
            this.SecondComparisonItem = this.ComparisonItems.Where(x => string.Equals(x.ServiceKey, ResourceMap.SecondaryKey)).FirstOrDefault();
            this.SecondPropertiesContext.ComparisonSource = this.SecondComparison?.Source;
        }
        else
        {
            // A null kind leaves the second side without a source.
            this.SecondSource = null;
            this.SecondPropertiesContext.ComparisonSource = null;
        }
        
        // Set last, after the source and comparison updates above.
        SecondPropertiesContext.Kind = newValue;
    }
    
    partial void OnSecondComparisonItemChanged(ServiceInfoViewModel? oldValue, ServiceInfoViewModel? newValue)
    {
        // SecondKind must already be TwoD and the item must carry a ServiceKey; otherwise the
        // comparison is cleared.
        if (SecondKind == ComparisonKind.TwoD && newValue is not null && newValue.ServiceKey is not null)
        {
            // Resolve the comparison plugin from the DI container using its service key
            var service = this.container.Resolve<IOwnerSource>(newValue.ServiceKey);
            this.SecondComparison = service;
        }
        else
        {
            this.SecondComparison = null;
        }
    }
    
    partial void OnSecondComparisonChanged(IOwnerSource? oldValue, IOwnerSource? newValue)
    {
        // Only a TwoD second side takes its source from the comparison.
        if (SecondKind == ComparisonKind.TwoD)
        {
            this.SecondSource = newValue?.Source;
            this.SecondPropertiesContext.ComparisonSource = newValue?.Source;
        }
        
        // A null comparison clears the settings context and hides the second settings panel.
        this.SecondComparisonSettingsContext = this.SecondComparison?.SettingsViewModel;

        // Depends on the first side's kind: Table gives background source index 1, SVG gives 0,
        // and any other kind leaves it unchanged.
        if (FirstKind == ComparisonKind.Table && SecondComparison?.SettingsViewModel is BackgroundSettingsViewModel2 tableSecond)
        {
            tableSecond.SelectedBackgroundSourceIndex = 1;
        }else if (FirstKind == ComparisonKind.Table && SecondComparison?.SettingsViewModel is BackgroundSettingsViewModel svgSecond)
        {
            svgSecond.SelectedBackgroundSourceIndex = 1;
        }
        else if (FirstKind == ComparisonKind.SVG && SecondComparison?.SettingsViewModel is BackgroundSettingsViewModel2 tableBy)
        {
            tableBy.SelectedBackgroundSourceIndex = 0;
        }else if (FirstKind == ComparisonKind.SVG && SecondComparison?.SettingsViewModel is BackgroundSettingsViewModel svgBy)
        {
            svgBy.SelectedBackgroundSourceIndex = 0;
        }
    }
    
    /// <summary>
    /// Same mapping as the first side; the explicit null check gives the same result as the default
    /// arm below.
    /// </summary>
    partial void OnSecondKindIndexChanged(int? oldValue, int? newValue)
    {
        if (newValue is null)
        {
            SecondKind = null;
            return;
        }
        
        SecondKind = newValue switch
        {
            0 => ComparisonKind.Table,
            1 => ComparisonKind.SVG,
            2 => ComparisonKind.TwoD,
            _ => null
        };
    }
}
