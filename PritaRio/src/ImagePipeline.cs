/*
 * Helpers that run OpenCV work on UMat images and return new UMats, which the caller owns and must
 * dispose. One path finds edges in a single BGR image and draws the resulting contours over a copy
 * of it. Another path turns an IImageProcessor result into a mask and paints it with two flat
 * colors. The other two compare two images through a similarity map from
 * Geometry.ComputeSsimScore, draw boxes around the differing regions on a new BGRA canvas, and
 * return the binary difference mask and a similarity ratio with it. Avalonia colors are converted
 * to Scalars in B,G,R,A order to match OpenCV's channel layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using OpenCvSharp;

internal static class ImagePipeline
{
    /// <summary>
    /// Runs on the thread pool, and the token passed to Task.Run can cancel it before it starts.
    /// The input must be three-channel BGR because of the BGR2GRAY conversion. It is only read; the
    /// returned image is a separate copy.
    /// </summary>
    public static async Task<UMat> EnhanceAsync(UMat img, EqualizeMode method, Color? processedColor, EdgeLevel? edgeLevel, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var gray = new UMat();
            Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            
            // Any mode other than Histogram or CLAHE skips equalization; both branches work in
            // place on gray.
            if (method == EqualizeMode.Histogram)
            {
                Cv2.EqualizeHist(gray, gray);
            }
            else if (method == EqualizeMode.CLAHE)
            {
                // CLAHE equalizes each tile of the 8x8 grid separately, and the 2.0 clip limit
                // caps how far contrast is amplified in flat areas.
                using var clahe = Cv2.CreateCLAHE(clipLimit: 2.0, tileGridSize: new Size(8, 8));
                clahe.Apply(gray, gray);
            }

            // Sigma 0 makes OpenCV derive sigma from the 5x5 kernel; the blur suppresses noise so
            // Canny reports less speckle as edges.
            Cv2.GaussianBlur(gray, gray, new Size(5, 5), 0);
            // Lower hysteresis thresholds keep more edges: Fine uses 75/150 and Coarse uses
            // 100/200. Null or any other level falls to 150/250, which keeps the fewest edges.
            switch (edgeLevel)
            {
                case EdgeLevel.Fine:
                    Cv2.Canny(gray, gray, 75, 150);
                    break;
                case EdgeLevel.Coarse:
                    Cv2.Canny(gray, gray, 100, 200);
                    break;
                default:
                    Cv2.Canny(gray, gray, 150, 250);
                    break;
            }
            // Dilating and then eroding closes small breaks in the edge lines so the contours are
            // more continuous; the kernel argument is passed as null.
            Cv2.Dilate(gray, gray, null!);
            Cv2.Erode(gray, gray, null!);
            
            cancellationToken.ThrowIfCancellationRequested();
            // FindContours needs a Mat, so the edge UMat is mapped for reading until the lambda
            // ends.
            using var mat = gray.GetMat(AccessFlag.READ);
            // Tree retrieval returns nested inner contours as well as outer ones, and every one of
            // them is drawn; the hierarchy output is discarded.
            Cv2.FindContours(mat, out var contours, out _, RetrievalModes.Tree, ContourApproximationModes.ApproxSimple);
            
            var output = new UMat();
            img.CopyTo(output);
            
            var random = new Random();
            using var outputMat = output.GetMat(AccessFlag.WRITE);
            foreach (var contour in contours)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Avalonia Color is RGBA while the image is BGR, so the channels are reordered.
                // With no color given, each contour gets its own random color.
                var color = processedColor.HasValue
                    ? new Scalar(processedColor.Value.B, processedColor.Value.G, processedColor.Value.R, processedColor.Value.A)
                    : new Scalar(random.Next(256), random.Next(256), random.Next(256), 255);
                // Index -1 draws every contour in the one-element array, which here is just the
                // current contour, at a thickness of 2 pixels.
                Cv2.DrawContours(outputMat, [contour], -1, color, 2);
            }
            
            return output;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The output holds only the two flat colors and none of the original pixels. The processor's
    /// UMat is disposed here, while the returned one belongs to the caller.
    /// </summary>
    public static async Task<UMat> ApplyMaskOverlayAsync(
        UMat img1,
        UMat img2,
        IImageProcessor processor,
        double threshold,
        Color? backgroundColor,
        Color? foregroundColor,
        bool invert,
        CancellationToken cancellationToken)
    {
        using var processed = await processor.ProcessImageAsync(img1, img2, threshold, false, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        using var source = processed.GetMat(AccessFlag.READ);
        using var binary = new Mat();
        // A threshold of 0 with Binary turns every pixel above 0 into 255, so any nonzero response
        // counts: the values 0, 1 and 37 become 0, 255 and 255.
        Cv2.Threshold(source, binary, 0, 255, ThresholdTypes.Binary);

        cancellationToken.ThrowIfCancellationRequested();
        using var mask = new Mat();
        // invert swaps which pixels receive the foreground color.
        if (invert)
        {
            Cv2.BitwiseNot(binary, mask);
        }
        else
        {
            binary.CopyTo(mask);
        }

        // The defaults are opaque red on transparent.
        var foreground = foregroundColor ?? Colors.Red;
        var background = backgroundColor ?? Colors.Transparent;
        var foregroundScalar = new Scalar(foreground.B, foreground.G, foreground.R, foreground.A);
        var backgroundScalar = new Scalar(background.B, background.G, background.R, background.A);

        using var foregroundMat = new Mat(source.Size(), MatType.CV_8UC4, foregroundScalar);
        using var backgroundMat = new Mat(source.Size(), MatType.CV_8UC4, backgroundScalar);
        // composed starts uninitialized. The two masked copies still cover every pixel, because
        // the mask holds only 0 or 255 and its bitwise inverse is the exact complement.
        using var composed = new Mat(source.Size(), MatType.CV_8UC4);
        foregroundMat.CopyTo(composed, mask);

        using var inverseMask = new Mat();
        Cv2.BitwiseNot(mask, inverseMask);
        backgroundMat.CopyTo(composed, inverseMask);

        var output = new UMat();
        composed.CopyTo(output);
        return output;
    }

    /// <summary>
    /// Both inputs must be BGRA because of the BGRA2GRAY conversion. The canvas takes img2's size
    /// and contains neither image, only the boxes drawn on the background color.
    /// </summary>
    public static async Task<(UMat output, UMat outputMask, double similarity)> DrawOutlinesAsync(
        UMat img1,
        UMat img2,
        FeatureMethod method,
        double minArea,
        Color? outlineColor,
        Color? fillColor,
        Color? backgroundColor,
        bool rotatedBoxes,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var gray1 = new UMat();
            using var gray2 = new UMat();
            Cv2.CvtColor(img1, gray1, ColorConversionCodes.BGRA2GRAY);
            Cv2.CvtColor(img2, gray2, ColorConversionCodes.BGRA2GRAY);

            using var mat1 = img1.GetMat(AccessFlag.READ);
            using var mat2 = img2.GetMat(AccessFlag.READ);

            // Only the ssimMap out value is used here, and it is disposed through diff below.
            Geometry.ComputeSsimScore(mat1, mat2, out var ssimMap, DiffMode.Grayscale);
            
            cancellationToken.ThrowIfCancellationRequested();
            using var diff = ssimMap;
            using var thresh = new Mat();
            // Otsu chooses the threshold from the map's histogram, so the 0 argument is ignored.
            // BinaryInv sets the pixels at or below that threshold to 255, which makes the
            // lower-scoring pixels the foreground.
            Cv2.Threshold(diff, thresh, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
            // External keeps only the outermost contours, so a region that has holes yields a
            // single box.
            Cv2.FindContours(thresh, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            var resultImg = new UMat(img2.Size(), MatType.CV_8UC4);
            using (var mat = resultImg.GetMat(AccessFlag.WRITE))
            {
                // A thickness of -1 fills the whole canvas. A null background leaves all four
                // channels at 0, which is fully transparent black.
                Cv2.Rectangle(mat, new Rect(0, 0, resultImg.Width, resultImg.Height), new Scalar(backgroundColor?.B ?? 0, backgroundColor?.G ?? 0, backgroundColor?.R ?? 0, backgroundColor?.A ?? 0), -1);
            }

            // The outline defaults to green. The optional fill is drawn before the 2-pixel outline
            // so the outline stays on top.
            var boxColor = new Scalar(outlineColor?.B ?? Colors.Green.B, outlineColor?.G ?? Colors.Green.G, outlineColor?.R ?? Colors.Green.R, outlineColor?.A ?? Colors.Green.A);
            var rectColor = fillColor is { } rc ? new Scalar(rc.B, rc.G, rc.R, rc.A) : (Scalar?)null;
            using (var mat = resultImg.GetMat(AccessFlag.WRITE))
            {
                foreach (var contour in contours)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Contours with less area than minArea are not drawn, but their pixels still
                    // lower the similarity, which is computed from thresh.
                    if (Cv2.ContourArea(contour) < minArea) continue;

                    if (rotatedBoxes)
                    {
                        var rotRect = Cv2.MinAreaRect(contour);
                        // The corner coordinates are truncated to int for drawing.
                        var points = rotRect.Points().Select(p => new Point((int)p.X, (int)p.Y)).ToArray();
                        if (rectColor.HasValue)
                        {
                            Cv2.FillPoly(mat, [points], rectColor.Value);
                        }
                        for (var i = 0; i < 4; i++)
                        {
                            Cv2.Line(mat, points[i], points[(i + 1) % 4], boxColor, 2);
                        }
                    }
                    else
                    {
                        var rect = Cv2.BoundingRect(contour);
                        if (rectColor.HasValue)
                        {
                            Cv2.Rectangle(mat, rect, rectColor.Value, -1);
                        }
                        Cv2.Rectangle(mat, rect, boxColor, 2);
                    }
                }
            }

            // Similarity is the share of pixels not flagged in thresh. For a 100x100 image with
            // 500 flagged pixels, it is 1 - 500/10000 = 0.95.
            var similarity = 1.0 - (double)Cv2.CountNonZero(thresh) / (thresh.Rows * thresh.Cols);

            // The mask is copied into a new UMat because thresh is disposed when the lambda
            // returns.
            var outputMaskCopy = new UMat();
            thresh.CopyTo(outputMaskCopy);

            return (resultImg, outputMaskCopy, similarity);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same pipeline as DrawOutlinesAsync, but overlapping boxes are merged into one
    /// enclosing box per group before drawing.
    /// </summary>
    public static async Task<(UMat output, UMat outputMask, double similarity)> DrawGroupOutlinesAsync(
        UMat img1,
        UMat img2,
        FeatureMethod method,
        double minArea,
        Color? outlineColor,
        Color? fillColor,
        Color? backgroundColor,
        bool rotatedBoxes,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            Point2f[] intersection;
            cancellationToken.ThrowIfCancellationRequested();
            using var gray1 = new UMat();
            using var gray2 = new UMat();
            Cv2.CvtColor(img1, gray1, ColorConversionCodes.BGRA2GRAY);
            Cv2.CvtColor(img2, gray2, ColorConversionCodes.BGRA2GRAY);

            using var mat1 = img1.GetMat(AccessFlag.READ);
            using var mat2 = img2.GetMat(AccessFlag.READ);

            Geometry.ComputeSsimScore(mat1, mat2, out var ssimMap, DiffMode.Grayscale);

            cancellationToken.ThrowIfCancellationRequested();
            using var diff = ssimMap;
            using var thresh = new Mat();
            Cv2.Threshold(diff, thresh, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
            Cv2.FindContours(thresh, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            var resultImg = new UMat(img2.Size(), MatType.CV_8UC4);
            using (var mat = resultImg.GetMat(AccessFlag.WRITE))
            {
                Cv2.Rectangle(mat, new Rect(0, 0, resultImg.Width, resultImg.Height), new Scalar(backgroundColor?.B ?? 0, backgroundColor?.G ?? 0, backgroundColor?.R ?? 0, backgroundColor?.A ?? 0), -1);
            }

            var boxColor = new Scalar(outlineColor?.B ?? Colors.Green.B, outlineColor?.G ?? Colors.Green.G, outlineColor?.R ?? Colors.Green.R, outlineColor?.A ?? Colors.Green.A);
            var rectColor = fillColor is { } rc ? new Scalar(rc.B, rc.G, rc.R, rc.A) : (Scalar?)null;

            // Each kept contour becomes its minimum-area rotated rectangle, even when rotatedBoxes
            // is false, and these rectangles drive the grouping.
            var rects = new List<RotatedRect>();
            foreach (var contour in contours)
            {
                if (Cv2.ContourArea(contour) < minArea) continue;
                rects.Add(Cv2.MinAreaRect(contour));
            }

            // This is a union-find array in which every rectangle starts as its own root.
            var parent = Enumerable.Range(0, rects.Count).ToArray();

            // Find points each visited entry straight at its root, which compresses the path.
            // Union hangs i's root under j's root.
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            void Union(int i, int j)
            {
                var ri = Find(i); var rj = Find(j);
                if (ri != rj) parent[ri] = rj;
            }

            // Each pair is tested once, and any overlap, partial or full, joins the two sets. The
            // grouping is transitive. If 0 overlaps 1 and 1 overlaps 2, Union(0,1) sets
            // parent[0]=1 and Union(1,2) sets parent[1]=2, so all three share root 2 even if 0 and
            // 2 never touch.
            for (var i = 0; i < rects.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var j = i + 1; j < rects.Count; j++)
                {
                    if (Cv2.RotatedRectangleIntersection(rects[i], rects[j], out intersection) != RectanglesIntersectTypes.None)
                    {
                        Union(i, j);
                    }
                }
            }

            // Grouping the indices by their root yields one list per connected set, and a
            // rectangle with no overlaps forms a group of one.
            var groups = Enumerable.Range(0, rects.Count)
                .GroupBy(Find)
                .Select(g => g.ToList());

            using (var mat = resultImg.GetMat(AccessFlag.WRITE))
            {
                foreach (var group in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The group's extent is taken from the four corners of each member rectangle.
                    var allPoints = new List<Point2f>();
                    foreach (var idx in group)
                        allPoints.AddRange(rects[idx].Points());

                    if (allPoints.Count == 0) continue;

                    if (rotatedBoxes)
                    {
                        // A single minimum-area rectangle encloses every corner in the group; the
                        // else branch uses an axis-aligned bounding box of the truncated corners
                        // instead.
                        var combined = Cv2.MinAreaRect(allPoints.ToArray());
                        var points = combined.Points().Select(p => new Point((int)p.X, (int)p.Y)).ToArray();
                        if (rectColor.HasValue)
                        {
                            Cv2.FillPoly(mat, [points], rectColor.Value);
                        }
                        for (var k = 0; k < 4; k++)
                            Cv2.Line(mat, points[k], points[(k + 1) % 4], boxColor, 2);
                    }
                    else
                    {
                        var combined = Cv2.BoundingRect(allPoints.Select(p => new Point((int)p.X, (int)p.Y)));
                        if (rectColor.HasValue)
                        {
                            Cv2.Rectangle(mat, combined, rectColor.Value, -1);
                        }
                        Cv2.Rectangle(mat, combined, boxColor, 2);
                    }
                }
            }

            // This uses the same formula as DrawOutlinesAsync, so neither grouping nor minArea
            // changes the result.
            var similarity = 1.0 - (double)Cv2.CountNonZero(thresh) / (thresh.Rows * thresh.Cols);

            var outputMaskCopy = new UMat();
            thresh.CopyTo(outputMaskCopy);

            return (resultImg, outputMaskCopy, similarity);
        }, cancellationToken).ConfigureAwait(false);
    }
}
