/*
 * Merges the outputs of several processors by taking the per-pixel maximum, so each pixel keeps
 * its strongest response. The work runs on the thread pool. The union starts as a zero
 * single-channel 8-bit image of src's size, and each processor's output is folded in, then
 * disposed. Cancellation is checked before each processor and once after all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

internal sealed class MaxCompositeFilter(IEnumerable<IImageProcessor> processors)
    : IImageProcessor
{
    /// <summary>
    /// The sequence is enumerated once here, at construction.
    /// </summary>
    private readonly List<IImageProcessor> _processors = processors.ToList();

    public async Task<UMat> ProcessImageAsync(UMat src, UMat reference, double threshold, bool binarize,
        CancellationToken ct = default)
    {
        // With no processors the result would always be all zero, so the call is rejected.
        if (!_processors.Any())
        {
            throw new InvalidOperationException(EmbeddedStrings.Lookup(-628533216));
        }

        var result = await Task.Run(async () =>
        {
            ct.ThrowIfCancellationRequested();

            var unionMask = new UMat(src.Size(), MatType.CV_8UC1, Scalar.All(0));
            try
            {
                foreach (var processor in _processors)
                {
                    // early on Cancel requests are fine
                    ct.ThrowIfCancellationRequested();

                    using var mask = await processor.ProcessImageAsync(src, reference, threshold, binarize, ct);

                    // Per-pixel maximum, for example 0 and 120 give 120. Each output must match
                    // the union's size and type.
                    Cv2.Max(unionMask, mask, unionMask); // union
                }

                // late Cancelation requests allow the most
                // that the Task can produce
                ct.ThrowIfCancellationRequested();
            }
            catch
            {
                // On any failure, including cancellation, the partial union is released before
                // rethrowing.
                unionMask.Dispose();
                throw;
            }
            if (!binarize)
            {
                return unionMask;
            }

            var thresholded = new UMat();
            // Any nonzero pixel becomes 255.
            Cv2.Threshold(unionMask, thresholded, 0, 255, ThresholdTypes.Binary);
            unionMask.Dispose();
            return thresholded;
        }, ct).ConfigureAwait(false);

        return result;
    }
}
