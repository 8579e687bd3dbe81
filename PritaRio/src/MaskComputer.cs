using Avalonia;
using OpenCvSharp;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Computes a similarity mask between an image and a reference image.
/// </summary>
sealed class MaskComputer : IImageProcessor
{
    private readonly DiffMode _filterType;

    /// <summary>
    /// Initializes a new instance of the <see cref="MaskComputer"/> class.
    /// </summary>
    /// <param name="filterType">The comparison mode used to compute the similarity map.</param>
    public MaskComputer(DiffMode filterType = DiffMode.Higher)
    {
        _filterType = filterType;
    }

    /// <summary>
    /// Computes the similarity mask.
    /// </summary>
    /// <param name="source">The image to compare.</param>
    /// <param name="reference">The reference image.</param>
    /// <param name="thresholdPercent">The percent threshold (0-100) used for filtering.</param>
    /// <param name="keepWhiteBlackOnly">If <c>true</c>, returns a binary mask; otherwise returns a single channel similarity image.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>The resulting filtered image.</returns>
    public async Task<UMat> ProcessImageAsync(UMat source, UMat reference, double thresholdPercent, bool keepWhiteBlackOnly, CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var graySource = new UMat();
            using var grayReference = new UMat();

            // Both inputs are assumed to be four-channel BGRA; the SSIM step below then compares
            // single-channel images only.
            Cv2.CvtColor(source, graySource, ColorConversionCodes.BGRA2GRAY);
            Cv2.CvtColor(reference, grayReference, ColorConversionCodes.BGRA2GRAY);

            cancellationToken.ThrowIfCancellationRequested();
            Geometry.ComputeSsimScoreUMat(graySource, grayReference, out var ssimMap, _filterType);

            cancellationToken.ThrowIfCancellationRequested();

            var grayFiltered = new UMat();
            // Inverts the similarity map so identical pixels become 0 and differing pixels
            // approach 1; with a score of 0.8 the result is 0.2.
            Cv2.Subtract(new Scalar(1), ssimMap, grayFiltered);
            ssimMap.Dispose();
            // Maps the 0-100 percent onto the 0-1 range of the inverted map, so 30 becomes 0.3.
            var threshold = thresholdPercent / 100.0;

            if (keepWhiteBlackOnly)
            {
                var mask = new UMat();
                // Binary mode: pixels above the threshold become 255, all others 0, giving a mask
                // ready for direct use.
                Cv2.Threshold(grayFiltered, mask, threshold, 255, ThresholdTypes.Binary);
                grayFiltered.Dispose();
                return mask;
            }

            using var thresholded = new UMat();
            // Tozero keeps values above the threshold unchanged and zeroes the rest, so weak
            // differences drop out while strong ones keep their strength.
            Cv2.Threshold(grayFiltered, thresholded, threshold, 1, ThresholdTypes.Tozero);
            grayFiltered.Dispose();

            var result = new UMat();
            // Scales the 0-1 floats to bytes, so 0.5 becomes 127 or 128 after rounding.
            thresholded.ConvertTo(result, MatType.CV_8UC1, 255, 0);
            return result;
        }, cancellationToken).ConfigureAwait(false);
    }
}
