/*
 * View model for one processing step. The toolkit source generator turns each [ObservableProperty]
 * field into a property that raises change notifications, and ProcessAsync hands the current
 * Source and the input image to the document commands.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ProcessingViewModel : ObservableObject, IProcessedSource, Transform {
    private readonly IDocumentCommands documentCommands;
    [ObservableProperty]
    private ObservableModel? settingsViewModel;
    [ObservableProperty]
    private IDocumentItem? source;
    [ObservableProperty]
    private string? summary;
    [ObservableProperty]
    private string? title;
    [ObservableProperty]
    private bool isEnabled = true;

    /// <summary>
    /// Throws ArgumentNullException when documentCommands is null; the title is set from the localized default
    /// resource.
    /// </summary>
    public ProcessingViewModel(IDocumentCommands documentCommands) {
        this.documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        Title = LocalizationManager.GetDefaultInstance().Translate("MaskingSettingsFileMatchTitle");
    }

    public async Task<Result<UMat>> ProcessAsync(UMat input, CancellationToken cancellationToken = default) {
        // Source is read when the call starts and may be null; the Result from GenerateMaskSafe is
        // passed back unchanged, and the cancellation token goes with the call.
        return await documentCommands.GenerateMaskSafe(Source, input, cancellationToken);
    }
}
