using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed partial class SourceImageViewModel : ObservableObject, IProcessedSource, Transform {
    private readonly IDocumentCommands _transformer;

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
    /// <param name="transformer">
    /// The document commands used by this instance. Cannot be null.
    /// </param>
    public SourceImageViewModel(TransformRoiViewModel settingsViewModel, IDocumentCommands transformer) {
        // Setting the backing transform copies angle and crop from this instance into the
        // settings, so the subscription below is attached after that first load.
        SettingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
        settingsViewModel.BackingTransform = this;
        // Any property change on this instance reloads the settings from it, whichever property
        // changed; the handler keeps the settings alive for as long as this instance lives.
        settingsViewModel.BackingTransform.PropertyChanged += (_, _) => settingsViewModel.ApplyTransforms();
        _transformer = transformer ?? throw new ArgumentNullException(nameof(transformer));
        // The title is translated once here and does not follow later language changes.
        Title = LocalizationManager.GetDefaultInstance().Translate("_converter_batch_results");
    }
}
