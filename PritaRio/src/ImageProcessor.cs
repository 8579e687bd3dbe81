using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

/// <summary>Computes a difference image on a background thread and optionally blends it through a mask.</summary>
internal static class ImageProcessor
{
    public static async Task<UMat> ProcessAsync(UMat source, UMat target, UMat mask, Avalonia.Media.Color? startColor, Avalonia.Media.Color? midColor, Avalonia.Media.Color? endColor, float? threshold, int strength, CancellationToken cancellationToken)
    {
        // Task.Run moves the OpenCV work off the calling thread, which keeps the interface
        // responsive.
        return await Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The colors go in order: start outlines, mid fills and end is the background.
            var outlines = await ImagePipeline.DrawGroupOutlinesAsync(source, target, FeatureMethod.Fast, strength, startColor, midColor, endColor, true, cancellationToken);
            var difference = outlines.Item1;
            cancellationToken.ThrowIfCancellationRequested();
            var result = difference;
            if (mask != null)
            {
                var blendMask = mask;
                // A threshold of 100 or more, or none, uses the mask directly without grayscale
                // blending.
                if (threshold.HasValue && threshold.Value < 100)
                {
                    blendMask = ImageOps.BlendGrayscale(mask, threshold.Value);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Without a mask the raw difference image is returned.
                result = ImageOps.BlendWithMask(blendMask, difference, 1);
            }

            return result;
        }, cancellationToken).ConfigureAwait(false);
    }
}
