/// <summary>
/// Builds a blockwise dissimilarity map of two equally sized BGRA images and returns it as an 8-bit
/// single-channel image. ProcessImageAsync copies its arguments into a SsimBlockWorker and runs
/// that worker's ComputeSsimMap on the thread pool. The worker converts both images to grey and
/// walks them in square tiles of blockSize pixels. Each tile is scored as 1 minus its SSIM, then
/// thresholded and painted as one flat value into the output map. The cancellation token is checked
/// before the work and before every row and tile.
/// </summary>
internal sealed class SsimMapProcessor : IImageProcessor
{
    /// <summary>
    /// Side length in pixels of each square tile. Tiles on the right and bottom edges are cut down
    /// to fit the image.
    /// </summary>
    private readonly int blockSize;

    public SsimMapProcessor(int blockSize = 8)
    {
        this.blockSize = blockSize;
    }

    /// <summary>
    /// Passing the token to Task.Run means a token that is already cancelled cancels the task
    /// before any work starts. ConfigureAwait(false) lets the result continue on a pool thread
    /// rather than the caller's context.
    /// </summary>
    public async Task<OpenCvSharp.UMat> ProcessImageAsync(
        OpenCvSharp.UMat source,
        OpenCvSharp.UMat reference,
        double thresholdPercent,
        bool binaryOutput,
        System.Threading.CancellationToken cancellationToken = default)
    {
        SsimBlockWorker worker = new SsimBlockWorker
        {
            cancelToken = cancellationToken,
            source = source,
            reference = reference,
            thresholdPercent = thresholdPercent,
            owner = this,
            binaryOutput = binaryOutput
        };
        return await System.Threading.Tasks.Task.Run(worker.ComputeSsimMap, worker.cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds every input as a field so that ComputeSsimMap can be handed to Task.Run as a
    /// parameterless delegate.
    /// </summary>
    sealed class SsimBlockWorker
    {
        public System.Threading.CancellationToken cancelToken;
        public OpenCvSharp.UMat source;
        public OpenCvSharp.UMat reference;
        public double thresholdPercent;
        public SsimMapProcessor owner;
        public bool binaryOutput;

        internal OpenCvSharp.UMat ComputeSsimMap()
        {
            cancelToken.ThrowIfCancellationRequested();
            double value;
            using OpenCvSharp.UMat sourceGray = new OpenCvSharp.UMat();
            // BGRA2GRAY expects four-channel input, so OpenCV throws if it gets a three-channel or
            // grey image.
            OpenCvSharp.Cv2.CvtColor(
                source,
                sourceGray,
                OpenCvSharp.ColorConversionCodes.BGRA2GRAY);
            using OpenCvSharp.UMat referenceGray = new OpenCvSharp.UMat();
            OpenCvSharp.Cv2.CvtColor(
                reference,
                referenceGray,
                OpenCvSharp.ColorConversionCodes.BGRA2GRAY);
            cancelToken.ThrowIfCancellationRequested();
            // The size check runs after the grey conversion, so a size mismatch is only reported
            // once both conversions have finished.
            if (sourceGray.Size() != referenceGray.Size())
            {
                throw new System.ArgumentException(EmbeddedStrings.Lookup(-628533050));
            }
            int cols = sourceGray.Cols;
            int rows = sourceGray.Rows;
            using OpenCvSharp.UMat map = new OpenCvSharp.UMat(rows, cols, OpenCvSharp.MatType.CV_32F, OpenCvSharp.Scalar.All(0));
            // A percentage becomes a fraction of the 0..1 dissimilarity scale, for example 25
            // becomes 0.25.
            double threshold = thresholdPercent / 100.0;
            for (int y = 0; y < rows; y = y + owner.blockSize)
            {
                cancelToken.ThrowIfCancellationRequested();
                for (int x = 0; x < cols; x = x + owner.blockSize)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    // With 20 columns and blockSize 8, tiles start at x = 0, 8 and 16, and the
                    // last tile is Min(8, 4) = 4 pixels wide.
                    OpenCvSharp.Rect block = new OpenCvSharp.Rect(
                        x,
                        y,
                        System.Math.Min(owner.blockSize, cols - x),
                        System.Math.Min(owner.blockSize, rows - y));
                    using OpenCvSharp.UMat sourceBlock = new OpenCvSharp.UMat(
                        sourceGray,
                        block);
                    using OpenCvSharp.UMat referenceBlock = new OpenCvSharp.UMat(
                        referenceGray,
                        block);
                    OpenCvSharp.Scalar sourceMean = OpenCvSharp.Cv2.Mean(sourceBlock);
                    OpenCvSharp.Scalar referenceMean = OpenCvSharp.Cv2.Mean(referenceBlock);
                    using OpenCvSharp.UMat sourceFloat = new OpenCvSharp.UMat();
                    using OpenCvSharp.UMat referenceFloat = new OpenCvSharp.UMat();
                    sourceBlock.ConvertTo(sourceFloat, OpenCvSharp.MatType.CV_32F);
                    referenceBlock.ConvertTo(referenceFloat, OpenCvSharp.MatType.CV_32F);
                    using OpenCvSharp.UMat sourceCentered = new OpenCvSharp.UMat();
                    // Centring each tile on its own mean lets the later products average to the
                    // population variance and covariance, dividing by the pixel count.
                    OpenCvSharp.Cv2.Subtract(
                        sourceFloat,
                        new OpenCvSharp.Scalar(
                            sourceMean.
                            Val0),
                        sourceCentered);
                    using OpenCvSharp.UMat referenceCentered = new OpenCvSharp.UMat();
                    OpenCvSharp.Cv2.Subtract(
                        referenceFloat,
                        new OpenCvSharp.Scalar(
                            referenceMean.
                            Val0),
                        referenceCentered);
                    double c1 = 6.5025;
                    double c2 = 58.5225;
                    using var sourceSquared = sourceCentered.Mul(
                            sourceCentered);
                    double sourceVariance = OpenCvSharp.Cv2.Mean(
                        sourceSquared).
                        Val0;
                    using var referenceSquared = referenceCentered.Mul(
                            referenceCentered);
                    double referenceVariance = OpenCvSharp.Cv2.Mean(
                        referenceSquared).
                        Val0;
                    using var crossProduct = sourceCentered.Mul(
                            referenceCentered);
                    double covariance = OpenCvSharp.Cv2.Mean(
                        crossProduct).
                        Val0;
                    // Standard SSIM formula applied to one whole block: means, variances and
                    // covariance come from all pixels of the block and are not Gaussian-weighted.
                    // c1 and c2 are the stabilisers for the 0..255 grey range, (0.01*255)^2 and
                    // (0.03*255)^2, so slight noise on flat blocks does not count as a difference.
                    // Two flat blocks with means 0 and 100 still give a luminance term of about 0
                    // (6.5/10006.5), so that block is treated as fully different.
                    double ssim = (2.0 * sourceMean.Val0 * referenceMean.Val0 + c1) * (2.0 * covariance + c2)
                        / ((sourceMean.Val0 * sourceMean.Val0 + referenceMean.Val0 * referenceMean.Val0 + c1) * (sourceVariance + referenceVariance + c2));
                    // Identical tiles give 0. The value can go above 1 when the covariance is
                    // negative.
                    value = 1.0 - ssim;
                    if (binaryOutput)
                    {
                        // Binary output marks a tile as 255 or 0. For example, with threshold 0.25
                        // a value of 0.3 becomes 255.
                        value = value >= threshold
                            ? 255.0
                            : 0.0;
                    }
                    else
                    {
                        // Graded output keeps a value of 0.4 as 102. Values above 1 scale beyond
                        // 255 and are saturated at the final conversion.
                        value = value >= threshold
                            ? value * 255.0
                            : 0.0;
                    }
                    // This view writes the tile straight into the map. The finally block releases
                    // the view even if SetTo throws.
                    OpenCvSharp.UMat mapBlock = new OpenCvSharp.UMat(
                        map,
                        block);
                    try
                    {
                        mapBlock.SetTo(new OpenCvSharp.Scalar(value));
                    }
                    finally
                    {
                        mapBlock.Dispose();
                    }
                }
            }
            // The caller owns the returned UMat, while the float map is disposed when this method
            // leaves.
            OpenCvSharp.UMat result = new OpenCvSharp.UMat();
            // Converting to CV_8U rounds each value and clamps it to the 0..255 range.
            map.ConvertTo(result, OpenCvSharp.MatType.CV_8U);
            return result;
        }
    }
}
