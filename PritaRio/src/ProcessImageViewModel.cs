/*
 * Wraps DocumentDetector.WarpDocument as a transform step with a localized title. ProcessAsync
 * returns a failed result if cancellation was already requested, passes a null image through
 * unchanged, and otherwise returns the warped image; any exception becomes a failed result with
 * its message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ProcessImageViewModel : ObservableObject, IProcessedSource, Transform
{
    [ObservableProperty]
    private ObservableModel _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem _source;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private bool _isEnabled = true;

    public ProcessImageViewModel()
    {
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628538143));
    }

    public async Task<Result<UMat>> ProcessAsync(UMat image, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }

            if (image is null)
            {
                return Result.Ok(image);
            }

            // The method has no await, so the warp runs synchronously on the caller's thread
            // before the task completes.
            return Result.Ok(DocumentDetector.WarpDocument(image, 0.02, EqualizeMode.Histogram, null, null, default));
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
