using OpenCvSharp;
using Avalonia.Media;

/// <summary>
/// Image processing operations for 2D visual diff drivers.
/// All methods are stateless: input UMat is never mutated.
/// </summary>
internal static class ImageOps
{
    // ========================================================================
    // Format conversion
    // ========================================================================

    /// <summary>
    /// Converts any UMat to BGRA (4-channel, 8-bit unsigned).
    /// Handles: GRAY→BGRA, BGR→BGRA, BGRA→BGRA (no-op), other channel counts (throw).
    /// Alpha channel is preserved from source if present.
    /// </summary>
    public static UMat ToBgra(UMat src)
    {
        // Returns the same instance rather than a copy, so disposing the result also disposes the
        // input.
        if (src.Type() == MatType.CV_8UC4)
            return src; // Already BGRA, no-op

        var result = new UMat();
        var channels = src.Channels();

        switch (channels)
        {
            case 1: // GRAY
                Cv2.CvtColor(src, result, ColorConversionCodes.GRAY2BGRA);
                break;
            case 3: // BGR
                Cv2.CvtColor(src, result, ColorConversionCodes.BGR2BGRA);
                break;
            case 4: // 4 channels of another depth
                // ConvertTo changes only the depth, without rescaling. Values outside [0, 255]
                // saturate.
                src.ConvertTo(result, MatType.CV_8UC4);
                break;
            default:
                throw new NotSupportedException($"Unsupported channel count: {src.Channels()}");
        }

        return result;
    }

    // ========================================================================
    // Color adjustments
    // ========================================================================

    /// <summary>
    /// Blends the image with its grayscale (BGRA) version.
    /// 0% = fully grayscale, 100% = unchanged.
    /// </summary>
    public static UMat BlendGrayscale(UMat src, float percent)
    {
        percent = Math.Clamp(percent, 0.0f, 100.0f);
        // The percent value is inverted into a gray weight. For example, 25% gives a gray weight
        // of 0.75 and a source weight of 0.25.
        var alpha = 1.0f - percent / 100.0f;
        using var gray = new UMat();
        Cv2.CvtColor(src, gray, ColorConversionCodes.BGRA2GRAY);
        using var grayBgr = new UMat();
        Cv2.CvtColor(gray, grayBgr, ColorConversionCodes.GRAY2BGRA);
        var result = new UMat();
        Cv2.AddWeighted(src, 1.0 - alpha, grayBgr, alpha, 0.0, result);
        return result;
    }

    /// <summary>
    /// Composites srcRender over expectedRender, weighted per pixel by the alpha of srcRender
    /// scaled by alphaIntensity / 255. The result keeps the alpha channel of expectedRender.
    /// srcRender is resized (bilinear) when its size differs from expectedRender.
    /// </summary>
    public static UMat BlendWithMask(UMat expectedRender, UMat srcRender, double alphaIntensity)
    {
        // Dimension check
        using var srcSized = new UMat();
        if (expectedRender.Size() != srcRender.Size())
            Cv2.Resize(srcRender, srcSized, expectedRender.Size(), interpolation: InterpolationFlags.Linear);
        else
            srcRender.CopyTo(srcSized, null);

        using var m1 = new UMat();
        using var m2 = new UMat();
        Cv2.CvtColor(expectedRender, m1, ColorConversionCodes.BGR2BGRA); // 4 channels
        Cv2.CvtColor(srcSized, m2, ColorConversionCodes.BGR2BGRA); // 4 channels

        using var alphaSrcChan = new UMat();
        Cv2.ExtractChannel(m2, alphaSrcChan, 3); // 1 channel

        using var alphaAdjusted = new UMat();
        // Scales the 8-bit source alpha into a float weight. With alphaIntensity = 1, a source
        // alpha of 128 gives about 0.502. With alphaIntensity = 0 the expected render passes
        // through unchanged.
        alphaSrcChan.ConvertTo(alphaAdjusted, MatType.CV_32FC1, alphaIntensity / 255.0); // 1 channel, values in [0, alphaIntensity]

        using var alphaChan = new UMat();
        // Replicates the weight across three channels so that Multiply can apply it to the BGR
        // data element by element.
        Cv2.CvtColor(alphaAdjusted, alphaChan, ColorConversionCodes.GRAY2BGR); // 3 channels

        // Complement of alpha: 1 - alpha
        using var alphaInv = new UMat();
        Cv2.Subtract(Scalar.All(1.0), alphaChan, alphaInv); // 3 channels

        // Drop alpha from both images, keep the alpha of the expected render
        using var m1Bgr = new UMat();
        using var m2Bgr = new UMat();
        using var expectedAlpha = new UMat();
        Cv2.CvtColor(m1, m1Bgr, ColorConversionCodes.BGRA2BGR);
        Cv2.CvtColor(m2, m2Bgr, ColorConversionCodes.BGRA2BGR);
        Cv2.ExtractChannel(m1, expectedAlpha, 3);

        using var m1Float = new UMat();
        using var m2Float = new UMat();
        // Float conversion keeps the per-pixel products from saturating before the two parts are
        // summed.
        m1Bgr.ConvertTo(m1Float, MatType.CV_32F, 1.0); // 3 channels, values in [0, 255]
        m2Bgr.ConvertTo(m2Float, MatType.CV_32F, 1.0); // 3 channels, values in [0, 255]

        // Blend: src * alpha + expected * (1 - alpha)
        using var part1 = new UMat();
        using var part2 = new UMat();
        Cv2.Multiply(m2Float, alphaChan, part1); // 3 channels, values in [0, 255]
        Cv2.Multiply(m1Float, alphaInv, part2); // 3 channels, values in [0, 255]

        using var result = new UMat();
        Cv2.Add(part1, part2, result); // 3 channels, values in [0, 255]

        using var blendedResult = new UMat();
        // Converting back to 8-bit rounds each value and saturates it to [0, 255].
        result.ConvertTo(blendedResult, MatType.CV_8UC3, 1.0);

        // Merge the blended BGR channels with the expected render's alpha
        Mat[] blendedResultSplit;
        // The split runs while the read mapping is open. The resulting channel Mats are disposed
        // below.
        using (var blendedMat = blendedResult.GetMat(AccessFlag.READ))
        {
            Cv2.Split(blendedMat, out blendedResultSplit);
        }

        var alphaMat = new Mat();
        using (var expectedAlphaMat = expectedAlpha.GetMat(AccessFlag.READ))
        {
            expectedAlphaMat.CopyTo(alphaMat);
        }

        using var blendedFinalBgra = new Mat();
        Cv2.Merge([blendedResultSplit[0], blendedResultSplit[1], blendedResultSplit[2], alphaMat], blendedFinalBgra);

        var resultUMat = new UMat();
        blendedFinalBgra.CopyTo(resultUMat);

        // The split channels and the alpha copy live outside any using block, so they are released
        // here once the merge has copied them into the output.
        alphaMat.Dispose();
        foreach (var channel in blendedResultSplit)
            channel.Dispose();

        return resultUMat;
    }

    // ========================================================================
    // Flipping
    // ========================================================================

    /// <summary>
    /// Horizontal flip (mirror along Y-axis). Uses FlipMode.Y.
    /// </summary>
    public static UMat FlipHorizontal(UMat src)
    {
        var result = new UMat();
        Cv2.Flip(src, result, FlipMode.Y);
        return result;
    }

    /// <summary>
    /// Vertical flip (mirror along X-axis). Uses FlipMode.X.
    /// </summary>
    public static UMat FlipVertical(UMat src)
    {
        var result = new UMat();
        Cv2.Flip(src, result, FlipMode.X);
        return result;
    }

    // ========================================================================
    // Resizing and aspect ratio
    // ========================================================================

    /// <summary>
    /// Resizes to the exact target size using bilinear interpolation.
    /// </summary>
    public static UMat ResizeExact(UMat src, int width, int height)
    {
        if (src is null) throw new ArgumentNullException(nameof(src));
        var result = new UMat();
        Cv2.Resize(src, result, new Size(width, height), interpolation: InterpolationFlags.Linear);
        return result;
    }

    /// <summary>
    /// Scales and pads to preserve aspect ratio. Fills background with color if provided; otherwise transparent.
    /// The image is centered on the canvas.
    /// </summary>
    public static UMat FitToCanvas(UMat src, int width, int height, Avalonia.Media.Color? color)
    {
        if (src is null) throw new ArgumentNullException(nameof(src));
        if (src.Type() != MatType.CV_8UC4)
            throw new InvalidOperationException("ScaleKeepRatio expects BGRA input");

        // The CPU mapping is held for the whole method because the resize reads from it.
        using var srcMat = src.GetMat(AccessFlag.READ);
        var srcWidth = src.Width;
        var srcHeight = src.Height;

        // Calculate scale to fit within target dimensions
        double scale = Math.Min((double)width / srcWidth, (double)height / srcHeight);
        // The resized image is kept at least 1 pixel wide and tall. For example, 1000x500 fitted
        // into 400x400 gives a scale of 0.4 and a 400x200 image.
        int resizeWidth = Math.Max(1, (int)Math.Round(srcWidth * scale));
        int resizeHeight = Math.Max(1, (int)Math.Round(srcHeight * scale));

        // Use CPU Mat for the resize
        using var resized = new Mat();
        Cv2.Resize(srcMat, resized, new Size(resizeWidth, resizeHeight),
            interpolation: InterpolationFlags.Linear);

        // Build output as CPU Mat
        var bgColor = color.HasValue
            ? new Scalar(color.Value.B, color.Value.G, color.Value.R, color.Value.A)
            : new Scalar(0, 0, 0, 0);

        using var result = new Mat(new Size(width, height), MatType.CV_8UC4, bgColor);
        // Integer division places an odd leftover pixel on the right or bottom edge. In the
        // 400x200 example, offsetY is 100 and offsetX is 0.
        int offsetX = (width - resizeWidth) / 2;
        int offsetY = (height - resizeHeight) / 2;
        var roi = new Rect(offsetX, offsetY, resizeWidth, resizeHeight);
        using var dstRoi = result[roi];
        resized.CopyTo(dstRoi);

        var output = new UMat();
        result.CopyTo(output);
        return output;
    }

    // ========================================================================
    // Multi-step progressive blend
    // ========================================================================

    /// <summary>
    /// Creates N evenly-spaced blends of image A and image B by step.
    /// Returns list: [0%, ..., 100%]; when reversed, the intermediate blends follow in
    /// reverse order without repeating either endpoint.
    /// When linearBlend is set, both images are linearized (gamma 2.2) before blending
    /// and each blend is converted back to 8-bit.
    /// </summary>
    public static List<UMat> CreateBlendSequence(
        UMat srcA,
        UMat srcB,
        int step,
        bool reversed,
        bool linearBlend)
    {
        if (srcA.Size() != srcB.Size())
            throw new ArgumentException("Source images must have identical dimensions");
        if (step < 2)
            throw new ArgumentException("Step must be >= 2");

        UMat? linear_a = null, linear_b = null;

        if (linearBlend)
        {
            linear_a = Linearize(srcA);
            linear_b = Linearize(srcB);
        }

        // Capacity is an upper bound. Reversed sequences actually hold 2 * step - 2 entries.
        var blends = new List<UMat>(step * (reversed ? 2 : 1));

        for (int i = 0; i < step; i++)
        {
            // t runs from 0 to 1 in step - 1 equal increments, so the first blend is pure A and
            // the last pure B. With step = 5, t is 0, 0.25, 0.5, 0.75 and 1. The step >= 2 check
            // keeps the divisor from reaching zero.
            double t = (double)i / (step - 1);
            double alpha = 1.0 - t;
            double beta = t;

            var result = new UMat();

            if (linearBlend)
            {
                // alpha + beta is always 1, so the blend stays in the same range as its inputs.
                Cv2.AddWeighted(linear_a!, alpha, linear_b!, beta, 0.0, result);
                var srgbResult = Delinearize(result);
                // The float blend is only an intermediate step. Only the 8-bit result from
                // Delinearize is kept.
                result.Dispose();
                result = srgbResult;
            }
            else
            {
                Cv2.AddWeighted(srcA, alpha, srcB, beta, 0.0, result);
            }

            blends.Add(result);
        }

        // The linear copies are needed by every iteration, so they are released only after the
        // loop ends.
        if (linearBlend)
        {
            linear_a?.Dispose();
            linear_b?.Dispose();
        }

        // Handle reverse: append intermediate blends in reverse order, excluding both endpoints
        if (reversed)
        {
            // Walks back from step - 2 to 1, so neither endpoint is repeated. With step = 5 this
            // appends blends 3, 2 and 1, giving 8 frames that loop smoothly. Each entry is copied
            // so every list element owns its own UMat and can be disposed on its own.
            for (int i = step - 2; i > 0; i--)
            {
                var copy = new UMat();
                blends[i].CopyTo(copy, null);
                blends.Add(copy);
            }
        }

        return blends;
    }

    // ========================================================================
    // Gamma helper methods
    // ========================================================================

    /// <summary>
    /// Converts 8-bit channels to float32 normalized [0,1] and applies gamma 2.2.
    /// </summary>
    internal static UMat Linearize(UMat src)
    {
        using var normalized = new UMat();

        // Normalize: /255
        src.ConvertTo(normalized, MatType.CV_32FC3, 1.0 / 255.0);

        // Apply gamma: value^2.2 per channel
        var result = new UMat();
        // Mid-gray 0.5 becomes about 0.218 in linear light.
        Cv2.Pow(normalized, 2.2, result);

        return result;
    }

    /// <summary>
    /// Applies inverse gamma (^(1/2.2)) to float32 channels normalized [0,1],
    /// then scales by 255 to 8-bit.
    /// </summary>
    internal static UMat Delinearize(UMat src)
    {
        using var corrected = new UMat();
        // This is the inverse of Linearize, so 0.218 maps back to about 0.5.
        Cv2.Pow(src, 1.0 / 2.2, corrected);

        var result = new UMat();
        // Scales [0, 1] back to [0, 255], rounding and saturating. For example, 0.5 becomes 128.
        corrected.ConvertTo(result, MatType.CV_8UC3, 255.0);

        return result;
    }
}
