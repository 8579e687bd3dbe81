/*
 * Builds a single-channel 8-bit difference map from two images of equal size and type. The
 * per-pixel absolute difference is split into four channels, and the DiffMode collapses them into
 * one value per pixel. That value is then thresholded into either a binary mask or the amount
 * above the threshold. All OpenCV work runs inside one Task.Run body, and only the returned UMat
 * outlives the call.
 */
using OpenCvSharp;

/// <summary>
/// The mode is fixed per instance by the primary constructor parameter and defaults to Max.
/// </summary>
internal sealed class ImageDiffProcessor(
    ImageDiffProcessor.DiffMode method = ImageDiffProcessor.DiffMode.Max) : IImageProcessor
{
    public enum DiffMode
    {
        Max,
        Add,
        Euclidean,
        Maximum,
        Threshold,
        Grayscale
    }

    /// <summary>
    /// Inputs must match in size and type, and the channel indexing below needs at least four
    /// channels. The caller owns and must dispose the returned matrix.
    /// </summary>
    public async Task<UMat> ProcessImageAsync(
        UMat image1,
        UMat image2,
        double threshold = 20.0,
        bool reverseCondition = false,
        CancellationToken ct = default)
    {
        // Validate inputs
        if (image1.Size() != image2.Size())
            throw new ArgumentException("Images must be of the same dimensions.");

        if (image1.Type() != image2.Type())
            throw new ArgumentException("Images must be of the same type.");

        // Normalize threshold to appropriate range for Float32
        var normalizedThreshold = Geometry.InterpolateByPercent(threshold, 0d, 255d);

        // Perform computation on a background thread
        var resultFloat32 = await Task.Run(() =>
        {
            // Cancellation is checked at each stage boundary, and the token also goes to Task.Run,
            // so a call cancelled before start never runs the body.
            ct.ThrowIfCancellationRequested();

            // Compute absolute difference
            using var absDiff = new UMat();
            Cv2.Absdiff(image1, image2, absDiff);

            // Split into channels for processing
            ct.ThrowIfCancellationRequested();
            using var bgrMat = absDiff.GetMat(AccessFlag.READ);
            // The UMat is mapped to a Mat for reading so it can be split. Each plane is copied
            // into its own UMat, and the temporary Mats are disposed right after.
            Cv2.Split(bgrMat, out var channels);

            using var channel0 = new UMat();
            channels[0].CopyTo(channel0);
            using var channel1 = new UMat();
            channels[1].CopyTo(channel1);
            using var channel2 = new UMat();
            channels[2].CopyTo(channel2);
            using var channel3 = new UMat();
            channels[3].CopyTo(channel3);

            foreach (var channel in channels) channel.Dispose();

            // Initialize result matrix
            var resultMat = new UMat(image1.Size(), MatType.CV_32FC1);

            switch (method)
            {
                case DiffMode.Max:
                {
                    using var tempMax = new UMat();
                    using var tempMax2 = new UMat();
                    // Max takes the largest of all four channel differences, e.g. (10, 40, 5, 0)
                    // gives 40.
                    Cv2.Max(channel0, channel1, tempMax);
                    Cv2.Max(channel2, channel3, tempMax2);
                    Cv2.Max(tempMax, tempMax2, resultMat);
                    break;
                }
                case DiffMode.Add:
                {
                    using var temp = new UMat();
                    // The four differences are summed and scaled by 0.25 into Float32, giving
                    // their mean: (10, 40, 5, 0) gives 55 × 0.25 = 13.75.
                    Cv2.Add(channel0, channel1, temp);
                    Cv2.Add(temp, channel2, temp);
                    Cv2.Add(temp, channel3, temp);
                    temp.ConvertTo(resultMat, MatType.CV_32FC1, 0.25);
                    break;
                }
                case DiffMode.Euclidean:
                {
                    using var tempSquare = new UMat();
                    // Euclidean is the square root of the summed squared differences, e.g. (3, 4,
                    // 0, 0) gives 5.
                    Cv2.Multiply(channel0, channel0, tempSquare, 1, MatType.CV_32FC1.Value);

                    using var temp2Square = new UMat();
                    Cv2.Multiply(channel1, channel1, temp2Square, 1, MatType.CV_32FC1.Value);

                    using var temp3Square = new UMat();
                    Cv2.Multiply(channel2, channel2, temp3Square, 1, MatType.CV_32FC1.Value);

                    using var temp4Square = new UMat();
                    Cv2.Multiply(channel3, channel3, temp4Square, 1, MatType.CV_32FC1.Value);

                    using var squaredSum = new UMat();
                    Cv2.Add(tempSquare, temp2Square, squaredSum);
                    Cv2.Add(squaredSum, temp3Square, squaredSum);
                    Cv2.Add(squaredSum, temp4Square, squaredSum);

                    // The squares are computed as Float32, so they do not saturate before the sum
                    // and root.
                    Cv2.Sqrt(squaredSum, resultMat);
                    break;
                }
                case DiffMode.Maximum:
                {
                    using var tempMax = new UMat();
                    // Maximum differs from Max by ignoring channel 3: (10, 40, 5, 200) gives 40.
                    Cv2.Max(channel0, channel1, tempMax);
                    Cv2.Max(tempMax, channel2, resultMat);
                    break;
                }
                case DiffMode.Threshold:
                {
                    using var temp012 = new UMat();
                    // Starts from the largest of channels 0 to 2. Wherever the channel 3
                    // difference reaches the normalized threshold, that channel 3 value overwrites
                    // it. With a threshold of 50, (10, 40, 5, 200) gives 200 and (10, 40, 5, 30)
                    // gives 40.
                    Cv2.Max(channel0, channel1, temp012);
                    Cv2.Max(temp012, channel2, temp012);
                    using var mask = new UMat();
                    Cv2.Compare(channel3, normalizedThreshold, mask, CmpTypes.GE);

                    temp012.ConvertTo(resultMat, MatType.CV_32FC1);
                    using var channel3Float = new UMat();
                    channel3.ConvertTo(channel3Float, MatType.CV_32FC1);
                    channel3Float.CopyTo(resultMat, mask);
                    break;
                }
                case DiffMode.Grayscale:
                {
                    using var gray1 = new UMat();
                    using var gray2 = new UMat();
                    // Grayscale ignores the split channels and diffs the original images after
                    // BGRA-to-gray conversion, which expects four-channel input.
                    Cv2.CvtColor(image1, gray1, ColorConversionCodes.BGRA2GRAY);
                    Cv2.CvtColor(image2, gray2, ColorConversionCodes.BGRA2GRAY);
                    Cv2.Absdiff(gray1, gray2, resultMat);
                    break;
                }
            }

            ct.ThrowIfCancellationRequested();

            // Convert from Float32 to Byte
            var resultByte = new UMat(image1.Size(), MatType.CV_8UC1);

            // With a normalized threshold of 50, reverseCondition maps 60 to 255 and 40 to 0;
            // otherwise 60 becomes 10 and 40 becomes 0.
            if (reverseCondition)
            {
                // Pixels at or above threshold become white (255)
                Cv2.Compare(resultMat, normalizedThreshold, resultByte, CmpTypes.GE);
            }
            else
            {
                // Keep only the amount by which pixels exceed the threshold
                using var differenceMat = new UMat();
                Cv2.Subtract(resultMat, normalizedThreshold, differenceMat);
                // Negative differences are clamped to zero before the 8-bit conversion.
                Cv2.Max(differenceMat, 0.0, differenceMat);
                differenceMat.ConvertTo(resultByte, MatType.CV_8UC1);
            }

            // Only resultByte leaves the task; the intermediate result buffer is released here.
            resultMat.Dispose();
            return resultByte;
        }, ct).ConfigureAwait(false);

        return resultFloat32;
    }
}
