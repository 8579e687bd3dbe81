/*
 * Acts as one processing step with an enabled flag, a title, a summary and a source. Its
 * ProcessAsync passes a non-null input matrix to ImageOps.FlipHorizontal and wraps the outcome in
 * a FluentResults result. Failures come back as failed results rather than exceptions, both when
 * cancellation is already requested on entry and when processing throws.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

/// <summary>
/// An editing step that flips its input image horizontally.
/// </summary>
internal sealed partial class ImageEditorViewModel :
    ObservableObject, IProcessedSource, Transform
{
    private readonly IDocumentCommands documentCommands;

    public ImageEditorViewModel(IDocumentCommands documentCommands)
    {
        // A null argument throws ArgumentNullException at construction.
        this.documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        Title = LocalizationManager.GetDefaultInstance().Translate("tf.labchart.label");
    }

    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = true;

    [ObservableProperty]
    public partial ObservableModel SettingsViewModel { get; set; }

    [ObservableProperty]
    public partial IDocumentItem Source { get; set; }

    [ObservableProperty]
    public partial string Summary { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; }

    public async Task<Result<UMat>> ProcessAsync(UMat input, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }

            // A null input comes back as a successful result that holds null.
            return input == null
                ? Result.Ok(input)
                : Result.Ok(ImageOps.FlipHorizontal(input));
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
