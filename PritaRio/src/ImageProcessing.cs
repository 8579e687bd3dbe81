/*
 * Runs the mask pipeline on the thread pool and, when an overlay is given, blends that overlay
 * over the pipeline's result before returning it. The caller's token is checked only between
 * stages.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs the mask pipeline on a background thread and blends an optional overlay over its result.
/// </summary>
internal static class ImageProcessing
{
    public static async Task<OpenCvSharp.UMat> ProcessImageAsync(OpenCvSharp.UMat sourceBgr,
        OpenCvSharp.UMat maskBgr,
        OpenCvSharp.UMat overlayBgr,
        Avalonia.Media.Color? highlightColor,
        Avalonia.Media.Color? highlightTolerance,
        float? overlayScale,
        int delta,
        bool showColor,
        CancellationToken cancellationToken)
    {
        return await Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The pipeline gets no token, so a cancellation requested while it runs is only
            // noticed at the next check, after it finishes.
            var result = await ImagePipeline.ApplyMaskOverlayAsync(
                sourceBgr,
                maskBgr,
                new ImageDiffProcessor(default(ImageDiffProcessor.DiffMode)),
                delta,
                highlightTolerance,
                highlightColor,
                showColor,
                default(CancellationToken));
            cancellationToken.ThrowIfCancellationRequested();

            if (overlayBgr is null) return result;

            var overlay = overlayBgr;
            // A missing scale or a scale of 100 or more leaves the overlay unchanged; a scale of
            // 50, for example, sends it through BlendGrayscale first.
            if (overlayScale.HasValue && overlayScale.Value < 100)
                overlay = ImageOps.BlendGrayscale(overlayBgr, overlayScale.Value);
            cancellationToken.ThrowIfCancellationRequested();

            return ImageOps.BlendWithMask(overlay, result, 1d);
        }, cancellationToken).ConfigureAwait(false);
    }
}
