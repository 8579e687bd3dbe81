/*
 * Shows a preview built from two chosen documents: slot 1 follows the active document of the
 * document commands and slot 2 the default document. A change of either slot, or a dirty
 * notification from either document, redraws a combined image through AttachSource into the
 * StaticImageProcessor held in Source. The property-change callbacks move the dirty handlers from
 * the old document to the new one, and the background settings decide how the two images are
 * combined. Overlapping redraws share one CancellationTokenSource, so only the latest one writes
 * its result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentResults;
using OpenCvSharp;
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

internal sealed partial class SourceSelectionViewModel2 : ObservableModel, IOwnerSource
{

    private readonly IDialogService _dialogService;
    private readonly IDocumentCommands _documentCommands;
    /// <summary>
    /// Called once, in the constructor, with no image to create the processor kept in Source.
    /// </summary>
    private readonly Func<UMat, string, string, StaticImageProcessor> _processorFactory;

    private readonly string _title;
    public string Label => _title;

    [ObservableProperty]
    protected IDocumentItem? source;

    /// <summary>
    /// Token source of the most recent AttachSource call; each new call cancels the one stored here
    /// before replacing it.
    /// </summary>
    CancellationTokenSource? _cancelation;

    IOwnerHolder __settingsViewModel;
    public IOwnerHolder SettingsViewModel
    {
        get => __settingsViewModel;
        protected set => __settingsViewModel = value;
    }

    /// <summary>
    /// The cast assumes SettingsViewModel still holds a BackgroundSettingsViewModel; any other
    /// IOwnerHolder set through the protected setter would make every read here throw.
    /// </summary>
    private BackgroundSettingsViewModel BackgroundSettings => (BackgroundSettingsViewModel)SettingsViewModel;

    [ObservableProperty]
    protected IDocumentItem? orchestratorSelectedSource;

    [ObservableProperty]
    protected IDocumentItem? orchestratorSource1;

    [ObservableProperty]
    protected IDocumentItem? orchestratorSource2;

    /// <summary>
    /// Runs only when the value really changes, so setting slot 1 to the document it already holds
    /// does not redraw.
    /// </summary>
    async partial void OnOrchestratorSource1Changed(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        if (oldValue != null)
            oldValue.RemoveDirtyHandler(OnSource1Dirty);
        try
        {
            // The new document gets its dirty handler only after this redraw ends, so a dirty
            // event raised while it loads is not seen.
            await AttachSource(OrchestratorSource1);
        }
        catch (Exception)
        {
        }
        // Exceptions are caught above because an async void method has no caller to receive them,
        // and the handler must still be attached.
        if (newValue != null)
            newValue.AddDirtyHandler(OnSource1Dirty);
    }

    async partial void OnOrchestratorSource2Changed(IDocumentItem? oldValue, IDocumentItem? newValue)
    {
        if (oldValue != null)
            oldValue.RemoveDirtyHandler(OnSource2Dirty);
        try
        {
            await AttachSource(OrchestratorSource2);
        }
        catch (Exception)
        {
        }
        if (newValue != null)
            newValue.AddDirtyHandler(OnSource2Dirty);
    }

    /// <summary>
    /// Slot 1 is not set here; it is read back from the active document by OnFileLaunchedAsSource1
    /// when the active-document event arrives.
    /// </summary>
    [RelayCommand]
    public async Task SetFileAsSource1Async(ImageItemViewModel? item)
    {
        await _documentCommands.SetActiveDocument(item?.BackingSource);
    }

    [RelayCommand]
    public async Task SetFileAsSource2Async(ImageItemViewModel? item)
    {
        await _documentCommands.SetDefaultDocument(item?.BackingSource);
    }

    public SourceSelectionViewModel2(BackgroundSettingsViewModel settingsViewModel, IDialogService dialogService, IDocumentCommands documentCommands, Func<UMat, string, string, StaticImageProcessor> processorFactory)
    {
        settingsViewModel.Owner = this;
        SettingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        _processorFactory = processorFactory ?? throw new ArgumentNullException(nameof(processorFactory));
        _title = LocalizationManager.GetDefaultInstance().Translate("Preprocessor");

        // A new active document is read into slot 1, and a new default document into slot 2.
        _documentCommands.AddActiveDocumentChangedHandler(OnFileLaunchedAsSource1);
        _documentCommands.AddDefaultDocumentChangedHandler(OnFileLaunchedAsSource2);
        // Source must exist before LoadOrchestratorSources, because the redraws it starts cast
        // Source to StaticImageProcessor.
        Source = _processorFactory(null, string.Empty, string.Empty);

        // Set before the sources load, so the first redraws already read this mode.
        BackgroundSettings.SelectedBackgroundModeIndex = 1;
        LoadOrchestratorSources();

    }
    protected void LoadOrchestratorSources()
    {
        // Each assignment starts a redraw through its change callback; the first one still finds
        // slot 2 null and only clears the image.
        OrchestratorSource1 = _documentCommands.GetActiveDocument();
        OrchestratorSource2 = _documentCommands.GetDefaultDocument();
    }
    private async void OnFileLaunchedAsSource1(object? sender, EventArgs e)
    {
        OrchestratorSource1 = _documentCommands.GetActiveDocument();
    }
    private async void OnFileLaunchedAsSource2(object? sender, EventArgs e)
    {
        OrchestratorSource2 = _documentCommands.GetDefaultDocument();
    }
    /// <summary>
    /// Same redraw as a slot change, for edits inside the document already in slot 1.
    /// </summary>
    private async void OnSource1Dirty(object? sender, EventArgs e)
    {
        try
        {
            await AttachSource(OrchestratorSource1);
        }
        catch (Exception)
        {
        }
    }
    private async void OnSource2Dirty(object? sender, EventArgs e)
    {
        try
        {
            await AttachSource(OrchestratorSource2);
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Redraws the mask overlay of the two orchestrator sources with the current background
    /// settings into Source. The argument names the document that changed, or is null when only a
    /// setting changed; both sources are read again either way, and a newer call cancels an older
    /// one.
    /// </summary>
    public async Task AttachSource(IDocumentItem? source)
    {
        _cancelation?.Cancel();
        // The local copy keeps this call's token, so the check after the awaits still sees this
        // call's cancellation even after a newer call has replaced the field.
        var cancelation = _cancelation = new CancellationTokenSource();
        var processor = (StaticImageProcessor)Source!;
        if (OrchestratorSource1 is null || OrchestratorSource2 is null)
        {
            processor.StaticImage = null;
            return;
        }

        // A failed load or redraw clears the overlay, so no earlier one stays on screen, and the
        // failure is shown to the user.
        UMat? overlay = null;
        Exception? failure = null;
        try
        {
            Result<UMat> first = await OrchestratorSource1.LoadImageAsync(cancelation.Token);
            Result<UMat> second = await OrchestratorSource2.LoadImageAsync(cancelation.Token);
            // If either load fails, overlay stays null and the image is cleared without a dialog.
            if (first.IsSuccess && second.IsSuccess)
            {
                using UMat image1 = first.Value;
                using UMat image2 = second.Value;
                // Source background mode lays the mask over source 1 (index 0) or source 2 (index 1).
                UMat? background = BackgroundSettings.IsSourceBackgroundMode
                    ? (BackgroundSettings.SelectedBackgroundSourceIndex == 0 ? image1 : image2)
                    : null;
                // Both loaded images are disposed when this block ends, after ProcessImageAsync
                // has returned.
                overlay = await ImageProcessing.ProcessImageAsync(image1, image2, background,
                    BackgroundSettings.Highlight ? BackgroundSettings.HighlightColor : null,
                    BackgroundSettings.IsColorBackgroundMode ? BackgroundSettings.BackgroundColor : null,
                    (float?)BackgroundSettings.SourceBackgroundGrayPercent,
                    (int)BackgroundSettings.Tolerance,
                    BackgroundSettings.Inverse,
                    cancelation.Token);
            }
        }
        catch (Exception ex)
        {
            // Cancellation surfaces here too, as an OperationCanceledException, and the check
            // below then drops it.
            failure = ex;
        }
        // A superseded call returns without touching the image or showing a dialog, leaving the
        // display to the newer call.
        if (cancelation.IsCancellationRequested)
            return;
        processor.StaticImage = overlay;
        if (failure != null)
            await _dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate("General.AfterError"),
                failure.Message, DialogIcon.Error, DialogButton.Ok, false);
    }

    /// <summary>
    /// Lets the view show the translated title wherever it converts this object to text.
    /// </summary>
    public override string ToString() => Label ?? base.ToString() ?? string.Empty;
}
