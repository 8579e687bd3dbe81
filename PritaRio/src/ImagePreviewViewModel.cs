using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;
using System;
using System.Threading.Tasks;

/// <summary>
/// Represents a view model that serves as the data source and title container for an image preview step.
/// </summary>
/// <remarks>
/// This step flips the incoming image vertically.
/// </remarks>
/// <param name="documentCommands">The document commands used by this step.</param>
internal sealed partial class ImagePreviewViewModel(IDocumentCommands documentCommands) : ObservableObject, IProcessedSource, Transform {
    /// <summary>
    /// A null argument fails at construction rather than later.
    /// </summary>
    private readonly IDocumentCommands m_documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));

    /// <summary>
    /// Processes the image with this <see cref="ImagePreviewViewModel"/> class.
    /// </summary>
    /// <returns>Processed image, or error in result if something goes wrong.</returns>
    /// <remarks>
    /// If something goes wrong, an error as <see cref="string"/> is returned. In that case, there is no image,
    /// instead look at what issues are reported. 
    /// </remarks>
    public async Task<Result<UMat>> ProcessAsync(UMat source, System.Threading.CancellationToken cancellationToken = default) {
        try {
            // Cancellation is checked only once, before the flip, so a flip that has started
            // always runs to completion.
            if(cancellationToken.IsCancellationRequested) {
                // A cancelled call returns a failure with an empty message, which callers cannot
                // tell apart from other failures by its text.
                return Result.Fail(string.Empty);
            }

            if(source is null) {
                // A null source is not a failure: it yields a successful result whose value is
                // null, so callers must check the value as well as the status.
                return Result.Ok<UMat>(source!);
            }

            return Result.Ok(ImageOps.FlipVertical(source));
        } catch(Exception ex) {
            // Any exception, including one from the flip, becomes a failed result carrying only
            // its message, so this method never throws to callers.
            return Result.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this step is enabled.
    /// </summary>
    [ObservableProperty]
    private bool m_isEnabled = true;

    /// <summary>
    /// Gets or sets the current settings view model.
    /// </summary>
    [ObservableProperty]
    private ObservableModel m_settingsViewModel = null!;

    /// <summary>
    /// Gets or sets the document item that provides the source image.
    /// </summary>
    [ObservableProperty]
    private IDocumentItem m_source = null!;

    /// <summary>
    /// Gets or sets a brief human-readable summary.
    /// </summary>
    [ObservableProperty]
    private string m_summary = null!;

    /// <summary>
    /// Gets or sets the title of this step, primarily used in the user interface.
    /// </summary>
    [ObservableProperty]
    private string m_title = LocalizationManager.GetDefaultInstance().Translate("prp.crops");
}
