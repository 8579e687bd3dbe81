/*
 * Shows the difference between two documents as one image. Orchestrator source 1 follows the
 * active document and source 2 follows the default document. Setting either source moves its dirty
 * handler from the old document to the new one and calls AttachSource. AttachSource loads both
 * images, processes them with the background settings, and writes the result into the
 * StaticImageProcessor held in Source. The two commands make a file the active or default
 * document, and that change comes back through the document-changed handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using FluentResults;
using OpenCvSharp;
using PritaRio;

internal sealed partial class PageViewModel : ObservableModel, IOwnerSource
{
  private readonly IDialogService dialogService;
  private readonly IDocumentCommands documentCommands;
  /// <summary>
  /// Called with (null, "", "") in the constructor to build the empty processor. AttachSource casts
  /// Source back to StaticImageProcessor.
  /// </summary>
  private readonly Func<UMat?, string, string, StaticImageProcessor> createProcessor;

  protected IDocumentItem? sourceValue;

  protected IDocumentItem? orchestratorSelectedSourceValue;

  protected IDocumentItem? orchestratorSource1Value;

  protected IDocumentItem? orchestratorSource2Value;

  /// <summary>
  /// Belongs to the latest AttachSource call. Each new call cancels this one before replacing it.
  /// </summary>
  private CancellationTokenSource? attachCancellation;

  public PageViewModel(BackgroundSettingsViewModel2 settings, IDialogService dialogService, IDocumentCommands documentCommands, Func<UMat?, string, string, StaticImageProcessor> createProcessor)
  {
    settings.Owner = this;
    SettingsViewModel = settings ?? throw new ArgumentNullException(nameof(settings));
    this.dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
    this.documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
    this.createProcessor = createProcessor ?? throw new ArgumentNullException(nameof(createProcessor));
    Label = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628548882));
    this.documentCommands.AddActiveDocumentChangedHandler(OnActiveDocumentChanged);
    this.documentCommands.AddDefaultDocumentChangedHandler(OnDefaultDocumentChanged);
    // Source must be assigned before the orchestrator sources are filled. Their setters run
    // AttachSource, which casts Source.
    Source = this.createProcessor(null, string.Empty, string.Empty);

    // Set default to "Blended Source 1" to show blended overlay by default
    BackgroundSettings.SelectedBackgroundModeIndex = 1;
    // Each of the two assignments inside triggers its own redraw.
    RefreshOrchestratorSources();
  }

  public IOwnerHolder SettingsViewModel { get; protected set; }

  public string Label { get; }

  /// <summary>
  /// Relies on SettingsViewModel still holding the settings object passed to the constructor.
  /// </summary>
  private BackgroundSettingsViewModel2 BackgroundSettings => (BackgroundSettingsViewModel2)SettingsViewModel;

  public IDocumentItem? Source
  {
    get => sourceValue;
    set
    {
      if (EqualityComparer<IDocumentItem?>.Default.Equals(sourceValue, value))
        return;
      OnPropertyChanging();
      sourceValue = value;
      OnPropertyChanged();
    }
  }

  public IDocumentItem? OrchestratorSelectedSource
  {
    get => orchestratorSelectedSourceValue;
    set
    {
      if (EqualityComparer<IDocumentItem?>.Default.Equals(orchestratorSelectedSourceValue, value))
        return;
      OnPropertyChanging();
      orchestratorSelectedSourceValue = value;
      OnPropertyChanged();
    }
  }

  public IDocumentItem? OrchestratorSource1
  {
    get => orchestratorSource1Value;
    set
    {
      if (EqualityComparer<IDocumentItem?>.Default.Equals(orchestratorSource1Value, value))
        return;
      // The previous document is kept so the change handler can remove the dirty handler that was
      // registered on it.
      var oldValue = orchestratorSource1Value;
      OnPropertyChanging();
      orchestratorSource1Value = value;
      OnOrchestratorSource1Changed(oldValue, value);
      OnPropertyChanged();
    }
  }

  public IDocumentItem? OrchestratorSource2
  {
    get => orchestratorSource2Value;
    set
    {
      if (EqualityComparer<IDocumentItem?>.Default.Equals(orchestratorSource2Value, value))
        return;
      var oldValue = orchestratorSource2Value;
      OnPropertyChanging();
      orchestratorSource2Value = value;
      OnOrchestratorSource2Changed(oldValue, value);
      OnPropertyChanged();
    }
  }

  protected void RefreshOrchestratorSources()
  {
    // After this first assignment, source 2 may still be null, and then AttachSource clears the
    // image. The second assignment brings the full redraw.
    OrchestratorSource1 = documentCommands.GetActiveDocument();
    OrchestratorSource2 = documentCommands.GetDefaultDocument();
  }

  /// <summary>
  /// A new active document only re-reads the active document; the second source is left as it is.
  /// </summary>
  private async void OnActiveDocumentChanged(object? sender, EventArgs e)
  {
    OrchestratorSource1 = documentCommands.GetActiveDocument();
  }

  private async void OnDefaultDocumentChanged(object? sender, EventArgs e)
  {
    OrchestratorSource2 = documentCommands.GetDefaultDocument();
  }

  /// <summary>
  /// CommunityToolkit generates a bindable command from this method. A null item passes null to the
  /// document commands.
  /// </summary>
  [RelayCommand]
  public async Task SetFileAsSource1Async(ImageItemViewModel? item) => await documentCommands.SetActiveDocument(item?.BackingSource);

  [RelayCommand]
  public async Task SetFileAsSource2Async(ImageItemViewModel? item) => await documentCommands.SetDefaultDocument(item?.BackingSource);

  private async void OnOrchestratorSource1Dirty(object? sender, EventArgs e) => await AttachSource(OrchestratorSource1);

  private async void OnOrchestratorSource2Dirty(object? sender, EventArgs e) => await AttachSource(OrchestratorSource2);

  private async void OnOrchestratorSource1Changed(IDocumentItem? oldValue, IDocumentItem? newValue)
  {
    // The old document is detached first, so its later dirty events no longer trigger redraws for
    // this slot.
    if (oldValue != null)
      oldValue.RemoveDirtyHandler(OnOrchestratorSource1Dirty);
    await AttachSource(OrchestratorSource1);
    if (newValue != null)
      newValue.AddDirtyHandler(OnOrchestratorSource1Dirty);
  }

  private async void OnOrchestratorSource2Changed(IDocumentItem? oldValue, IDocumentItem? newValue)
  {
    if (oldValue != null)
      oldValue.RemoveDirtyHandler(OnOrchestratorSource2Dirty);
    await AttachSource(OrchestratorSource2);
    if (newValue != null)
      newValue.AddDirtyHandler(OnOrchestratorSource2Dirty);
  }

  /// <summary>
  /// Redraws the difference of the two orchestrator sources with the current background settings
  /// into Source. The argument names the document that changed, or is null when only a setting
  /// changed; both sources are read again either way. A newer call cancels an older one. A failed
  /// load or redraw clears the image, so no earlier difference stays on screen, and a failed redraw
  /// is shown to the user; nothing is thrown, because the callers are event handlers.
  /// </summary>
  public async Task AttachSource(IDocumentItem? source)
  {
    attachCancellation?.Cancel();
    // The local copy keeps this call's token. The cancellation check below therefore still works
    // after a newer call has replaced the field.
    var cancellation = attachCancellation = new CancellationTokenSource();
    var processor = (StaticImageProcessor)Source!;
    if (OrchestratorSource1 is null || OrchestratorSource2 is null)
    {
      // With either source missing, the image is cleared and nothing is loaded.
      processor.StaticImage = null;
      return;
    }

    UMat? difference = null;
    Exception? failure = null;
    try
    {
      Result<UMat> first = await OrchestratorSource1.LoadImageAsync(cancellation.Token);
      Result<UMat> second = await OrchestratorSource2.LoadImageAsync(cancellation.Token);
      // A failed Result does not throw, so difference stays null. The image is then cleared and no
      // dialog is shown.
      if (first.IsSuccess && second.IsSuccess)
      {
        using UMat image1 = first.Value;
        using UMat image2 = second.Value;
        // Source background mode lays the difference over source 1 (index 0) or source 2 (index 1).
        UMat? background = BackgroundSettings.IsSourceBackgroundMode
          ? (BackgroundSettings.SelectedBackgroundSourceIndex == 0 ? image1 : image2)
          : null;
        // The highlight colour is passed as null when highlighting is off. The background colour
        // is transparent unless colour background mode is on. The tolerance is truncated to an
        // int.
        difference = await ImageProcessor.ProcessAsync(image1, image2, background,
          BackgroundSettings.Highlight ? BackgroundSettings.HighlightColor : null,
          BackgroundSettings.HighlightBackgroundColor,
          BackgroundSettings.IsColorBackgroundMode ? BackgroundSettings.BackgroundColor : Avalonia.Media.Colors.Transparent,
          (float?)BackgroundSettings.SourceBackgroundGrayPercent,
          (int)BackgroundSettings.Tolerance,
          cancellation.Token);
      }
    }
    catch (Exception ex)
    {
      failure = ex;
    }
    // A call that was superseded returns without touching the image, so a slower older call cannot
    // overwrite a newer result. A cancellation exception stored in failure is dropped here as
    // well.
    if (cancellation.IsCancellationRequested)
      return;
    // Set before the dialog opens, so an image from a failed attempt is already gone while the
    // user reads the error.
    processor.StaticImage = difference;
    if (failure != null)
      await dialogService.ChooseAsync(
        LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
        LocalizationManager.GetDefaultInstance().Translate("General.AfterError"),
        failure.Message, DialogIcon.Error, DialogButton.Ok, false);
  }

  /// <summary>
  /// Falls back to the base text only if Label is null.
  /// </summary>
  public override string ToString() => Label ?? base.ToString() ?? string.Empty;
}
