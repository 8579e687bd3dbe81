/*
 * Keeps one processor's output only where a second processor's mask is nonzero. The mask processor
 * runs first, always binarized and using the fixed threshold given at construction. If its result
 * is not single-channel 8-bit, it is converted to 8-bit depth. The image processor then runs with
 * the caller's threshold and binarize flag. Masked-out pixels become zero. Intermediate UMats are
 * disposed here, and the caller owns the returned one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

internal sealed class MaskedThresholdFilter(IImageProcessor maskProcessor, IImageProcessor imageProcessor,
    double maskThreshold)
    : IImageProcessor
{
    private readonly IImageProcessor _maskProcessor =
        maskProcessor ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628532761));

    private readonly IImageProcessor _imageProcessor =
        imageProcessor ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628532758));

    /// <summary>
    /// Used only for the mask processor and independent of the per-call threshold.
    /// </summary>
    private readonly double _maskThreshold = maskThreshold;

    public async Task<UMat> ProcessImageAsync(UMat src, UMat reference, double threshold = 20.0,
        bool binarize = false, CancellationToken ct = default)
    {
        // BitwiseAnd with a mask needs matching sizes, so mismatched reference is rejected up front.
        if (src.Size() != reference.Size())
        {
            throw new ArgumentException(EmbeddedStrings.Lookup(-628532827));
        }

        ct.ThrowIfCancellationRequested();

        var srcMask = await _maskProcessor.ProcessImageAsync(src, reference, _maskThreshold, true, ct);

        ct.ThrowIfCancellationRequested();

        if (srcMask.Channels() != 1 || srcMask.Type() != MatType.CV_8U)
        {
            var converted = new UMat();
            srcMask.ConvertTo(converted, MatType.CV_8U);
            // The unconverted mask is released as soon as its converted copy replaces it.
            srcMask.Dispose();
            srcMask = converted;
        }

        var imageMask = await _imageProcessor.ProcessImageAsync(src, reference, threshold, binarize, ct);

        ct.ThrowIfCancellationRequested();

        var matched = new UMat();
        // ANDing imageMask with itself leaves it unchanged, so the mask only zeroes pixels: a
        // pixel of 37 under mask 255 stays 37, and under mask 0 becomes 0.
        Cv2.BitwiseAnd(imageMask, imageMask, matched, srcMask);
        srcMask.Dispose();
        imageMask.Dispose();

        if (binarize)
        {
            var thresholded = new UMat();
            // A threshold of 0 with Binary maps every nonzero value to 255 and leaves 0 as 0.
            Cv2.Threshold(matched, thresholded, 0, 255, ThresholdTypes.Binary);
            matched.Dispose();
            return thresholded;
        }

        return matched;
    }
}
