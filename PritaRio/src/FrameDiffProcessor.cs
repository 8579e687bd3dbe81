/// <summary>
/// Per-block mean absolute difference of two images.
/// Inputs are converted from BGRA to grayscale; output is <c>CV_8UC1</c> (single channel), same number of rows and columns as the inputs.
/// </summary>
internal sealed class FrameDiffProcessor(int kernelSize = 8) : IImageProcessor
{
    private readonly int kernelSize = kernelSize;

    public async Task<OpenCvSharp.UMat> ProcessImageAsync(
        OpenCvSharp.UMat image1,
        OpenCvSharp.UMat image2,
        double threshold = 20.0,
        bool flagIfExceed = false,
        CancellationToken token = default)
    {
        // Columns and rows are read from image1 alone below, so both images must have the same
        // size before blocks are cut from each.
        if (image1.Size() != image2.Size())
        {
            throw new ArgumentException("image size dismatch");
        }

        // The token is passed to Task.Run as well, so a token cancelled before the work starts
        // cancels the task without running the body.
        return await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            var cols = image1.Cols;
            var rows = image1.Rows;

            using var gray1 = new OpenCvSharp.UMat();
            using var gray2 = new OpenCvSharp.UMat();
            OpenCvSharp.Cv2.CvtColor(image1, gray1, OpenCvSharp.ColorConversionCodes.BGRA2GRAY);
            OpenCvSharp.Cv2.CvtColor(image2, gray2, OpenCvSharp.ColorConversionCodes.BGRA2GRAY);

            token.ThrowIfCancellationRequested();
            // Every pixel starts at zero and is then overwritten by exactly one block.
            var resultImage = new OpenCvSharp.UMat(rows, cols, OpenCvSharp.MatType.CV_8UC1, OpenCvSharp.Scalar.All(0));
            // A threshold of 20 becomes 0.2, which is compared with the per-block mean scaled to
            // the same range.
            var thresholdNorm = threshold / 100d; // normalize to [0,1] from [0,100]

            for (var y = 0; y < rows; y += kernelSize)
            {
                token.ThrowIfCancellationRequested();
                for (var x = 0; x < cols; x += kernelSize)
                {
                    token.ThrowIfCancellationRequested();
                    // Edge blocks are clipped. With 20 columns and kernelSize 8, x takes 0, 8 and
                    // 16, giving widths 8, 8 and 4.
                    var roi = new OpenCvSharp.Rect(x, y, Math.Min(kernelSize, cols - x), Math.Min(kernelSize, rows - y));
                    using var roiGray1 = new OpenCvSharp.UMat(gray1, roi);
                    using var roiGray2 = new OpenCvSharp.UMat(gray2, roi);
                    using var roiDiff = new OpenCvSharp.UMat();
                    OpenCvSharp.Cv2.Absdiff(roiGray1, roiGray2, roiDiff);

                    // This is the block's average absolute gray difference divided by 255. An
                    // average of 51 gives 0.2.
                    var meanDiff = OpenCvSharp.Cv2.Mean(roiDiff, null).Val0 / 255.0;

                    byte outputValue;
                    if (flagIfExceed)
                    {
                        // In binary mode a mean of 0.2 against a threshold of 0.2 passes, because
                        // of >=, and yields 255.
                        outputValue = meanDiff >= thresholdNorm ? (byte)255 : (byte)0;
                    }
                    else
                    {
                        // Otherwise the magnitude is kept: 0.2 becomes 51 after scaling, while a
                        // mean below the threshold becomes 0. The cast truncates.
                        var scaledMean = meanDiff >= thresholdNorm ? meanDiff : 0.0d;
                        outputValue = (byte)Math.Min(255.0d, scaledMean * 255.0d);
                    }
                    // The indexer yields a region of resultImage, so SetTo fills that block of the
                    // returned image.
                    using var roiResult = resultImage[roi];
                    roiResult.SetTo(outputValue);
                }
            }

            // The result is not disposed here; the caller owns it.
            return resultImage;
        }, token).ConfigureAwait(false);
    }
}
