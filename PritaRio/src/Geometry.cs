/*
 * Static geometry and image-comparison helpers over OpenCvSharp types. They cover a polygon
 * winding test, rectangle clamping, ordering four quad corners, sizing the output for a quad, SSIM
 * scoring of two images, and mapping a rectangle from an Avalonia-stretched view back to image
 * pixels. OrderQuadCorners returns corners as top-left, top-right, bottom-right, bottom-left, and
 * ComputeScaledSize reads its edge lengths in that same index order. The two SSIM methods apply
 * one formula, one on Mat and one on UMat, and each hands the caller a new 8-bit map through an
 * out parameter that the caller then owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class Geometry
{
    /// <summary>
    /// Uses the shoelace-style sum of (x2 - x1) * (y2 + y1) over every edge, including the closing
    /// edge from the last point back to the first, and reports whether that sum is positive.
    /// </summary>
    public static bool IsClockwise(OpenCvSharp.Point2f[] points)
    {
        double sum = 0;
        for (int i = 0; i < points.Length; i++)
        {
            var point = points[i];
            var nextPoint = points[(i + 1) % points.Length];
            // The modulo wraps the last point to index 0, which closes the polygon.
            sum += (nextPoint.X - point.X) * (nextPoint.Y + point.Y);
        }
        // Example: a unit square given as (0,0), (1,0), (1,1), (0,1) only gets a nonzero term on
        // the edge (1,1)->(0,1), which adds (0-1)*(1+1) = -2, so the method returns false. An
        // empty array never enters the loop, so its sum is 0 and the result is false.
        return sum > 0;
    }
    public static OpenCvSharp.Rect ClampRectToBounds(OpenCvSharp.Rect rect, OpenCvSharp.Size size)
    {
        // Negative origins are moved to 0, but an origin past the far edge is not pulled back.
        // Width and height are then capped by the room left from the new origin. Example: rect
        // (-5, 10, 50, 50) in a 40x40 size gives (0, 10, 40, 30).
        int x = Math.Max(0, rect.X);
        int y = Math.Max(0, rect.Y);
        int width = Math.Min(rect.Width, size.Width - x);
        int height = Math.Min(rect.Height, size.Height - y);
        // Width and height are forced to at least 1, so the result is never an empty rect even
        // when the origin sits at or beyond the size.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        return new OpenCvSharp.Rect(x, y, width, height);
    }
    public static (int width, int height) ComputeScaledSize(OpenCvSharp.Point2f[] corners, int? width, int? height, ScaleMode perspectiveTransform)
    {
        // Corner indices follow OrderQuadCorners: 0 top-left, 1 top-right, 2 bottom-right, 3
        // bottom-left. The longer of each pair of opposite edges sets the base width and height.
        float bottomWidth = (float)Math.Sqrt(Math.Pow(corners[2].X - corners[3].X, 2) + Math.Pow(corners[2].Y - corners[3].Y, 2));
        float topWidth = (float)Math.Sqrt(Math.Pow(corners[1].X - corners[0].X, 2) + Math.Pow(corners[1].Y - corners[0].Y, 2));
        float maxWidth = Math.Max(bottomWidth, topWidth);
        float rightHeight = (float)Math.Sqrt(Math.Pow(corners[1].X - corners[2].X, 2) + Math.Pow(corners[1].Y - corners[2].Y, 2));
        float leftHeight = (float)Math.Sqrt(Math.Pow(corners[0].X - corners[3].X, 2) + Math.Pow(corners[0].Y - corners[3].Y, 2));
        float maxHeight = Math.Max(rightHeight, leftHeight);
        // A missing requested dimension gives a factor of 1, which only matters when both
        // dimensions are given.
        float scaleX = ((!width.HasValue) ? 1f : (width.Value / maxWidth));
        float scaleY = ((!height.HasValue) ? 1f : (height.Value / maxHeight));
        float scale = 1f;
        if (width.HasValue && height.HasValue)
        {
            // With both dimensions, Fit takes the smaller factor so the result stays inside the
            // box, and any other mode takes the larger one so it covers the box. Example: a quad
            // of 200x100 with 100x100 requested gives factors 0.5 and 1. Fit yields 100x50; other
            // modes yield 200x100.
            scale = ((perspectiveTransform != ScaleMode.Fit) ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY));
        }
        else if (width.HasValue)
        {
            scale = scaleX;
        }
        else if (height.HasValue)
        {
            scale = scaleY;
        }
        // The casts truncate toward zero, so 99.9 becomes 99.
        int scaledWidth = (int)(maxWidth * scale);
        int scaledHeight = (int)(maxHeight * scale);
        return (width: scaledWidth, height: scaledHeight);
    }
    public static double ComputeSsimScore(OpenCvSharp.Mat image1, OpenCvSharp.Mat image2, out OpenCvSharp.Mat ssimMap, DiffMode quality)
    {
        // A single-channel input is cloned, so the later Dispose releases only a local copy and
        // never the caller's Mat.
        image1 = ((image1.Channels() <= 1) ? image1.Clone() : image1.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2GRAY));
        image2 = ((image2.Channels() <= 1) ? image2.Clone() : image2.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2GRAY));
        if (image1.Size() != image2.Size())
        {
            // Both images must match in size once they are in grayscale; otherwise the pixel-wise
            // arithmetic below could not run.
            throw new ArgumentException(EmbeddedStrings.Lookup(-628533217));
        }
        using OpenCvSharp.Mat float1 = new OpenCvSharp.Mat();
        using OpenCvSharp.Mat float2 = new OpenCvSharp.Mat();
        image1.ConvertTo(float1, OpenCvSharp.MatType.CV_32FC1);
        image2.ConvertTo(float2, OpenCvSharp.MatType.CV_32FC1);
        // The window size picks the Gaussian kernel for every local statistic below, always with
        // sigma 1.5. Unknown modes fall back to 11, the same as Medium.
        int windowSize = quality switch
        {
            DiffMode.Low => 5, 
            DiffMode.Medium => 11, 
            DiffMode.High => 17, 
            _ => 11, 
        };
        using OpenCvSharp.Mat mu1 = new OpenCvSharp.Mat();
        using OpenCvSharp.Mat mu2 = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.GaussianBlur(float1, mu1, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        OpenCvSharp.Cv2.GaussianBlur(float2, mu2, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        using OpenCvSharp.Mat mu1Sq = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(mu1, mu1, mu1Sq);
        using OpenCvSharp.Mat mu2Sq = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(mu2, mu2, mu2Sq);
        using OpenCvSharp.Mat mu1Mu2 = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(mu1, mu2, mu1Mu2);
        using OpenCvSharp.Mat sigma1Sq = new OpenCvSharp.Mat();
        using OpenCvSharp.Mat sigma2Sq = new OpenCvSharp.Mat();
        using OpenCvSharp.Mat sigma12 = new OpenCvSharp.Mat();
        using OpenCvSharp.Mat float1Sq = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(float1, float1, float1Sq);
        OpenCvSharp.Cv2.GaussianBlur(float1Sq, sigma1Sq, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        // The local variance is the blurred square minus the squared blurred mean, E[x^2] -
        // E[x]^2. The covariance below is computed the same way from the product of the two
        // images.
        OpenCvSharp.Cv2.Subtract(sigma1Sq, mu1Sq, sigma1Sq);
        using OpenCvSharp.Mat float2Sq = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(float2, float2, float2Sq);
        OpenCvSharp.Cv2.GaussianBlur(float2Sq, sigma2Sq, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        OpenCvSharp.Cv2.Subtract(sigma2Sq, mu2Sq, sigma2Sq);
        using OpenCvSharp.Mat float1Float2 = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(float1, float2, float1Float2);
        OpenCvSharp.Cv2.GaussianBlur(float1Float2, sigma12, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        OpenCvSharp.Cv2.Subtract(sigma12, mu1Mu2, sigma12);
        // These are the usual SSIM stabilizers (0.01*255)^2 and (0.03*255)^2 for 8-bit data. They
        // keep the division defined in flat regions where the means and variances are near zero.
        double c1 = 6.5025;
        double c2 = 58.5225;
        using OpenCvSharp.Mat twoMu1Mu2 = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(mu1Mu2, 2.0, twoMu1Mu2);
        using OpenCvSharp.Mat luminanceNumerator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(twoMu1Mu2, new OpenCvSharp.Scalar(c1), luminanceNumerator);
        using OpenCvSharp.Mat twoSigma12 = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(sigma12, 2.0, twoSigma12);
        using OpenCvSharp.Mat contrastNumerator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(twoSigma12, new OpenCvSharp.Scalar(c2), contrastNumerator);
        using OpenCvSharp.Mat numerator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(luminanceNumerator, contrastNumerator, numerator);
        using OpenCvSharp.Mat muSqSum = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(mu1Sq, mu2Sq, muSqSum);
        using OpenCvSharp.Mat luminanceDenominator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(muSqSum, new OpenCvSharp.Scalar(c1), luminanceDenominator);
        using OpenCvSharp.Mat sigmaSqSum = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(sigma1Sq, sigma2Sq, sigmaSqSum);
        using OpenCvSharp.Mat contrastDenominator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Add(sigmaSqSum, new OpenCvSharp.Scalar(c2), contrastDenominator);
        using OpenCvSharp.Mat denominator = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Multiply(luminanceDenominator, contrastDenominator, denominator);
        using OpenCvSharp.Mat ssim = new OpenCvSharp.Mat();
        // Each pixel of the map is ((2*mu1*mu2 + c1)(2*sigma12 + c2)) / ((mu1^2 + mu2^2 +
        // c1)(sigma1^2 + sigma2^2 + c2)). The returned score is the mean of this float map.
        OpenCvSharp.Cv2.Divide(numerator, denominator, ssim);
        OpenCvSharp.Scalar scalar = ssim.Mean();
        ssimMap = new OpenCvSharp.Mat();
        // Conversion to 8-bit scales by 255 and saturates, so an SSIM of 1 maps to 255 and
        // negative values map to 0.
        ssim.ConvertTo(ssimMap, OpenCvSharp.MatType.CV_8UC1, 255.0);
        image1.Dispose();
        image2.Dispose();
        return scalar.Val0;
    }
    /// <summary>
    /// Same SSIM computation as ComputeSsimScore, but on UMat, so OpenCV may run the operations
    /// through its OpenCL path. It keeps the same size check, window sizes and constants.
    /// </summary>
    public static double ComputeSsimScoreUMat(OpenCvSharp.UMat image1, OpenCvSharp.UMat image2, out OpenCvSharp.UMat ssimMap, DiffMode quality)
    {
        OpenCvSharp.UMat gray1;
        if (image1.Channels() > 1)
        {
            gray1 = new OpenCvSharp.UMat();
            OpenCvSharp.Cv2.CvtColor(image1, gray1, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            // Cloning the single-channel input keeps the final Dispose of gray1 away from the
            // caller's UMat.
            gray1 = image1.Clone();
        }
        OpenCvSharp.UMat gray2;
        if (image2.Channels() > 1)
        {
            gray2 = new OpenCvSharp.UMat();
            OpenCvSharp.Cv2.CvtColor(image2, gray2, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            gray2 = image2.Clone();
        }
        if (gray1.Size() != gray2.Size())
        {
            throw new ArgumentException(EmbeddedStrings.Lookup(-628533217));
        }
        using OpenCvSharp.UMat float1 = new OpenCvSharp.UMat();
        using OpenCvSharp.UMat float2 = new OpenCvSharp.UMat();
        gray1.ConvertTo(float1, OpenCvSharp.MatType.CV_32FC1);
        gray2.ConvertTo(float2, OpenCvSharp.MatType.CV_32FC1);
        int windowSize = quality switch
        {
            DiffMode.Low => 5, 
            DiffMode.Medium => 11, 
            DiffMode.High => 17, 
            _ => 11, 
        };
        using OpenCvSharp.UMat mu1 = new OpenCvSharp.UMat();
        using OpenCvSharp.UMat mu2 = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.GaussianBlur(float1, mu1, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        OpenCvSharp.Cv2.GaussianBlur(float2, mu2, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        using OpenCvSharp.UMat mu1Sq = mu1.Mul(mu1, 1.0);
        using OpenCvSharp.UMat mu2Sq = mu2.Mul(mu2, 1.0);
        using OpenCvSharp.UMat mu1Mu2 = mu1.Mul(mu2, 1.0);
        using OpenCvSharp.UMat float1Sq = float1.Mul(float1, 1.0);
        using OpenCvSharp.UMat float2Sq = float2.Mul(float2, 1.0);
        using OpenCvSharp.UMat float1Float2 = float1.Mul(float2, 1.0);
        using OpenCvSharp.UMat blurred1Sq = new OpenCvSharp.UMat();
        // The Mul calls above are element-wise products with scale 1.0, which matches the
        // Cv2.Multiply steps of the Mat version.
        OpenCvSharp.Cv2.GaussianBlur(float1Sq, blurred1Sq, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        using OpenCvSharp.UMat sigma1Sq = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Subtract(blurred1Sq, mu1Sq, sigma1Sq);
        using OpenCvSharp.UMat blurred2Sq = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.GaussianBlur(float2Sq, blurred2Sq, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        using OpenCvSharp.UMat sigma2Sq = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Subtract(blurred2Sq, mu2Sq, sigma2Sq);
        using OpenCvSharp.UMat blurred12 = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.GaussianBlur(float1Float2, blurred12, new OpenCvSharp.Size(windowSize, windowSize), 1.5, 0.0, OpenCvSharp.BorderTypes.Reflect101);
        using OpenCvSharp.UMat sigma12 = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Subtract(blurred12, mu1Mu2, sigma12);
        double c1 = 6.5025;
        double c2 = 58.5225;
        using OpenCvSharp.UMat twoMu1Mu2 = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Multiply(mu1Mu2, 2.0, twoMu1Mu2);
        using OpenCvSharp.UMat luminanceNumerator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(twoMu1Mu2, new OpenCvSharp.Scalar(c1), luminanceNumerator);
        using OpenCvSharp.UMat twoSigma12 = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Multiply(sigma12, 2.0, twoSigma12);
        using OpenCvSharp.UMat contrastNumerator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(twoSigma12, new OpenCvSharp.Scalar(c2), contrastNumerator);
        using OpenCvSharp.UMat numerator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Multiply(luminanceNumerator, contrastNumerator, numerator);
        using OpenCvSharp.UMat muSqSum = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(mu1Sq, mu2Sq, muSqSum);
        using OpenCvSharp.UMat luminanceDenominator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(muSqSum, new OpenCvSharp.Scalar(c1), luminanceDenominator);
        using OpenCvSharp.UMat sigmaSqSum = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(sigma1Sq, sigma2Sq, sigmaSqSum);
        using OpenCvSharp.UMat contrastDenominator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Add(sigmaSqSum, new OpenCvSharp.Scalar(c2), contrastDenominator);
        using OpenCvSharp.UMat denominator = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Multiply(luminanceDenominator, contrastDenominator, denominator);
        using OpenCvSharp.UMat ssim = new OpenCvSharp.UMat();
        OpenCvSharp.Cv2.Divide(numerator, denominator, ssim);
        // Cv2.Mean is used here in place of Mat.Mean. Only channel 0 is read, since the map is
        // single-channel.
        OpenCvSharp.Scalar scalar = OpenCvSharp.Cv2.Mean(ssim);
        ssimMap = new OpenCvSharp.UMat();
        ssim.ConvertTo(ssimMap, OpenCvSharp.MatType.CV_8UC1, 255.0);
        gray1.Dispose();
        gray2.Dispose();
        return scalar.Val0;
    }
    /// <summary>
    /// Linear interpolation with percent on a 0-100 scale, without clamping. Example: 50 between 10
    /// and 20 gives 15, and 150 gives 25.
    /// </summary>
    public static double InterpolateByPercent(double percent, double min, double max)
    {
        return min + percent / 100.0 * (max - min);
    }
    /// <summary>
    /// The two points with the smallest Y form the top pair and the rest form the bottom pair. Each
    /// pair is then sorted by X. Indexing the bottom pair needs at least four points.
    /// </summary>
    public static OpenCvSharp.Point2f[] OrderQuadCorners(OpenCvSharp.Point2f[] points)
    {
        List<OpenCvSharp.Point2f> sortedByY = points.OrderBy((OpenCvSharp.Point2f p) => p.Y).ToList();
        List<OpenCvSharp.Point2f> top = (from p in sortedByY.Take(2)
            orderby p.X
            select p).ToList();
        List<OpenCvSharp.Point2f> bottom = (from p in sortedByY.Skip(2)
            orderby p.X
            select p).ToList();
        // The result runs top-left, top-right, bottom-right, bottom-left. Example: (10,0), (0,1),
        // (0,10), (10,11) become (0,1), (10,0), (10,11), (0,10).
        return new OpenCvSharp.Point2f[4] { top[0], top[1], bottom[1], bottom[0] };
    }
    /// <summary>
    /// Converts a rectangle given in displayed content coordinates into pixel coordinates of the
    /// original image. It assumes the image was scaled by the Avalonia Stretch rules and centered
    /// in the content area.
    /// </summary>
    public static OpenCvSharp.Rect ComputeStretchedRect(OpenCvSharp.Rect originalRect, OpenCvSharp.Size contentSize, OpenCvSharp.Size originalSize, Avalonia.Media.Stretch stretch, Avalonia.Media.StretchDirection stretchDirection)
    {
        double scaleX = (double)contentSize.Width / originalSize.Width;
        double scaleY = (double)contentSize.Height / originalSize.Height;
        double baseScale = stretch switch
        {
            Avalonia.Media.Stretch.None => 1.0, 
            Avalonia.Media.Stretch.Fill => scaleX, 
            Avalonia.Media.Stretch.Uniform => Math.Min(scaleX, scaleY), 
            Avalonia.Media.Stretch.UniformToFill => Math.Max(scaleX, scaleY), 
            _ => 1.0, 
        };
        // UpOnly never lets the image shrink, so the scale is floored at 1. DownOnly never lets it
        // grow, so the scale is capped at 1.
        double ApplyDirection(double scale) => stretchDirection switch
        {
            Avalonia.Media.StretchDirection.UpOnly => (scale < 1.0) ? 1.0 : scale, 
            Avalonia.Media.StretchDirection.DownOnly => (scale > 1.0) ? 1.0 : scale, 
            _ => scale, 
        };
        double scale = ApplyDirection(baseScale);
        // Fill stretches each axis on its own, so the y axis keeps its own scale.
        double scaleOnY = stretch == Avalonia.Media.Stretch.Fill ? ApplyDirection(scaleY) : scale;
        double scaledWidth = originalSize.Width * scale;
        double scaledHeight = originalSize.Height * scaleOnY;
        // The image is centered, so the offsets are half the leftover space. They are negative
        // under UniformToFill when the image overflows the content area.
        double offsetX = (contentSize.Width - scaledWidth) / 2.0;
        double offsetY = (contentSize.Height - scaledHeight) / 2.0;
        // Example: content 400x200, original 800x800 and Uniform give a scale of 0.25, a displayed
        // size of 200x200 and offsets of (100, 0). A rect at (150, 50, 100, 100) then maps to
        // (200, 200, 400, 400).
        double x = (originalRect.X - offsetX) / scale;
        double y = (originalRect.Y - offsetY) / scaleOnY;
        double width = originalRect.Width / scale;
        double height = originalRect.Height / scaleOnY;
        // Clamping keeps the origin inside the image and the size within the room left from that
        // origin, so a selection in the letterbox area shrinks toward the edge.
        x = Math.Clamp(x, 0.0, originalSize.Width);
        y = Math.Clamp(y, 0.0, originalSize.Height);
        width = Math.Clamp(width, 0.0, originalSize.Width - x);
        height = Math.Clamp(height, 0.0, originalSize.Height - y);
        // Each component is rounded on its own, so the right and bottom edges can shift by one
        // pixel relative to the clamped doubles.
        return new OpenCvSharp.Rect((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(width), (int)Math.Round(height));
    }
}
