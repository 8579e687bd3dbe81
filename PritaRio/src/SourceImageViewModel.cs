using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;

internal sealed partial class SourceImageViewModel : ObservableObject, IProcessedSource, Transform {
    private readonly IDocumentCommands _documentCommands;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private ObservableModel _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem? _source;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private string _title;

    /// <summary>
    /// The ROI in control space for Source1.
    /// </summary>
    [ObservableProperty]
    public partial Rect? Source1RoiControlSpaceRect { get; set; }

    /// <summary>
    /// The ROI in pixel space for Source1.
    /// </summary>
    [ObservableProperty]
    public partial Rect? Source1RoiPixelSpaceRect { get; set; }

    /// <summary>
    /// The ROI in control space for Source2.
    /// </summary>
    [ObservableProperty]
    public partial Rect? Source2RoiControlSpaceRect { get; set; }

    /// <summary>
    /// The ROI in pixel space for Source2.
    /// </summary>
    [ObservableProperty]
    public partial Rect? Source2RoiPixelSpaceRect { get; set; }

    /// <summary>
    /// Initializes a new instance with the specified settings and commands.
    /// </summary>
    /// <param name="settingsViewModel">
    /// The ViewModel whose backing transform is bound to this instance. Cannot be null.
    /// </param>
    /// <param name="documentCommands">
    /// The document commands used by this instance. Cannot be null.
    /// </param>
    public SourceImageViewModel(TransformRoiViewModel settingsViewModel, IDocumentCommands documentCommands) {
        // Setting the backing transform copies angle and crop from this instance into the
        // settings, so the subscription below is attached after that first load.
        SettingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
        settingsViewModel.BackingTransform = this;
        // Any property change on this instance reloads the settings from it, whichever property
        // changed; the handler keeps the settings alive for as long as this instance lives.
        settingsViewModel.BackingTransform.PropertyChanged += (_, _) => settingsViewModel.ApplyTransforms();
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        // The title is translated once here and does not follow later language changes.
        Title = LocalizationManager.GetDefaultInstance().Translate("_converter_batch_results");
    }

    /// <summary>
    /// Crops the image to the pixel region picked for its side: the Source1 region when this
    /// step's document is the active document (source 1), the Source2 region otherwise. With no
    /// region picked the image passes through; the region is clamped to the image.
    /// </summary>
    public async Task<Result<OpenCvSharp.UMat>> ProcessAsync(OpenCvSharp.UMat source, CancellationToken cancellationToken = default) {
        try {
            if (cancellationToken.IsCancellationRequested) {
                return Result.Fail(string.Empty);
            }

            Rect? region = Source == _documentCommands.GetActiveDocument() ? Source1RoiPixelSpaceRect : Source2RoiPixelSpaceRect;
            if (source is null || region is not { } r) {
                return Result.Ok(source);
            }

            OpenCvSharp.Rect rect = Geometry.ClampRectToBounds(
                new OpenCvSharp.Rect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height),
                new OpenCvSharp.Size(source.Width, source.Height));
            using OpenCvSharp.UMat view = new OpenCvSharp.UMat(source, rect);
            OpenCvSharp.UMat copy = new OpenCvSharp.UMat(OpenCvSharp.UMatUsageFlags.None);
            view.CopyTo(copy);
            return Result.Ok(copy);
        } catch (Exception ex) {
            return Result.Fail(ex.Message);
        }
    }
}
