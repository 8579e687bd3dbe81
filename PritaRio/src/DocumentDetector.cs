/*
 * Finds a four-cornered document outline in a BGR image and either warps it flat or draws it for
 * inspection. FindDocumentCorners makes a grayscale copy and applies optional equalization, a
 * blur, Canny edges and a dilate/erode pass. It then takes the largest contour that simplifies to
 * exactly four points. WarpDocument and DrawCornerOverlay both call it with a null edge level, so
 * they get the default Canny thresholds. Both return the input instance itself when no quad is
 * found.
 */
using System;
using System.Linq;
using OpenCvSharp;

internal static class DocumentDetector
{
    public static Point[]? FindDocumentCorners(UMat original, double sensitivity, EqualizeMode preprocess,
        int? customBlockSize, int? customC, ColorMode colorMode, EdgeLevel? edge)
    {
        using UMat preprocessed = new();
        // The input must be a BGR colour image; every later step works in place on this grayscale
        // copy.
        Cv2.CvtColor(original, preprocessed, ColorConversionCodes.BGR2GRAY);

        // Any mode other than the two handled here leaves the grayscale image unchanged.
        switch (preprocess)
        {
            case EqualizeMode.HISTOGRAM_EQUALIZATION:
                Cv2.EqualizeHist(preprocessed, preprocessed);
                break;
            case EqualizeMode.CLAHE:
            {
                // A clip limit of 2 on 8x8 tiles boosts local contrast without amplifying noise in
                // flat regions as much as global equalization does.
                using var clahe = Cv2.CreateCLAHE(clipLimit: 2, tileGridSize: new Size(8, 8));
                clahe.Apply(preprocessed, preprocessed);
                break;
            }
        }

        // The 5x5 blur suppresses fine texture so Canny reports fewer spurious edges; a sigma of 0
        // lets OpenCV derive it from the kernel size.
        Cv2.GaussianBlur(preprocessed, preprocessed, new Size(5, 5), 0);

        // The pairs are the hysteresis thresholds, and higher values keep fewer, stronger edges. A
        // null level falls into the default case (150/250), which is what both callers in this
        // class pass.
        switch (edge)
        {
            case EdgeLevel.NONE:
                Cv2.Canny(preprocessed, preprocessed, 75, 150);
                break;
            case EdgeLevel.AGGRESSIVE:
                Cv2.Canny(preprocessed, preprocessed, 100, 200);
                break;
            default:
                Cv2.Canny(preprocessed, preprocessed, 150, 250);
                break;
        }

        // With a null kernel, dilate followed by erode is a closing pass: it bridges small gaps in
        // edge lines so the page border forms one closed contour.
        Cv2.Dilate(preprocessed, preprocessed, null);
        Cv2.Erode(preprocessed, preprocessed, null);

        using Mat preprocessedMat = preprocessed.GetMat(AccessFlag.READ);

        // Tree retrieval also returns nested contours, so an inner rectangle can still be found
        // when the outer edge is broken.
        Cv2.FindContours(preprocessedMat, out Point[][] contours, out _,
            RetrievalModes.Tree, ContourApproximationModes.ApproxSimple);

        if (contours.Length == 0)
            return null;

        // The contours are sorted by area, largest first, so the first quad accepted is the
        // biggest candidate.
        foreach (var c in contours.OrderByDescending(e => Cv2.ContourArea(e)))
        {
            // Contours under 1000 square pixels are noise; because of the ordering, every contour
            // after the first small one is small too.
            if (Cv2.ContourArea(c) < 1000)
                continue;

            var arcLength = Cv2.ArcLength(c, true);
            // The tolerance scales with the perimeter. For example, a sensitivity of 0.02 on a
            // 2000-pixel perimeter allows 40 pixels of deviation, and larger values merge more
            // vertices.
            var approx = Cv2.ApproxPolyDP(c, sensitivity * arcLength, true);
            if (approx == null || approx.Length != 4)
                continue;
            return approx;
        }

        // Null means no contour was large enough and four-sided.
        return null;
    }

    /// <summary>
    /// Takes image quadrilateral and converts it to a rectangular image.
    /// </summary>
    /// <param name="original">Image to crop.</param>
    /// <param name="sens">Border sensitivity.</param>
    /// <param name="preprocess">Colour preprocessing method.</param>
    /// <param name="customBlockSize">Manual block size override for adaptive threshold.</param>
    /// <param name="customC">Manual 'C' override for adaptive threshold.</param>
    /// <param name="colorMode">Image colour mode.</param>
    public static UMat WarpDocument(
        UMat original,
        double sens,
        EqualizeMode preprocess,
        int? customBlockSize,
        int? customC,
        ColorMode colorMode
    )
    {
        Point[]? target = FindDocumentCorners(original, sens, preprocess, customBlockSize, customC, colorMode, null);

        // This returns the same instance, not a copy, so a caller that disposes both the input and
        // the result must check for this case.
        if (target == null)
            return original;

        var pts = target.Select(e => new Point2f(e.X, e.Y)).ToArray();
        pts = Geometry.OrderQuadCorners(pts);

        (int width, int height) = Geometry.ComputeScaledSize(pts, null, null, ScaleMode.Fit);

        // The destination corners run top-left, top-right, bottom-right, bottom-left and are
        // paired with pts by index. Using width-1 keeps the corners on the last pixel; for
        // example, a width of 800 maps x to 0..799.
        Point2f[] pointsToSort =
        [
            new Point2f(0, 0),
            new Point2f(width - 1, 0),
            new Point2f(width - 1, height - 1),
            new Point2f(0, height - 1),
        ];

        // The perspective transform pairs points by index, so a mismatched winding direction would
        // produce a mirrored output; reversing aligns the two.
        if (Geometry.IsClockwise(pts) != Geometry.IsClockwise(pointsToSort))
        {
            Array.Reverse(pts);
        }

        // apply perspective transformation
        using Mat matrix = Cv2.GetPerspectiveTransform(pts, pointsToSort);
        // The caller owns the new UMat.
        UMat result = new();
        Cv2.WarpPerspective(original, result, matrix, new Size(width, height), InterpolationFlags.Linear);

        return result;
    }

    /// <summary>
    /// Draws border points on a copy of the image and returns that copy.
    /// Useful for debugging.
    /// </summary>
    /// <param name="original">Image to draw on.</param>
    /// <param name="sens">Border sensitivity.</param>
    /// <param name="preprocess">Colour preprocessing method.</param>
    /// <param name="customBlockSize">Manual block size override for adaptive threshold.</param>
    /// <param name="customC">Manual 'C' override for adaptive threshold.</param>
    /// <param name="colorMode">Image colour mode.</param>
    public static UMat DrawCornerOverlay(
        UMat original,
        double sens,
        EqualizeMode preprocess,
        int? customBlockSize,
        int? customC,
        ColorMode colorMode
    )
    {
        Point[]? target = FindDocumentCorners(original, sens, preprocess, customBlockSize, customC, colorMode, null);

        if (target == null)
            return original;

        UMat originalCopy = new();
        // The copy is converted to four channels so the alpha in the drawing colours applies; a
        // four-channel input is copied as is.
        if (original.Channels() == 1)
        {
            Cv2.CvtColor(original, originalCopy, ColorConversionCodes.GRAY2BGRA);
        }
        else if (original.Channels() == 3)
        {
            Cv2.CvtColor(original, originalCopy, ColorConversionCodes.BGR2BGRA);
        }
        else
        {
            original.CopyTo(originalCopy);
        }
        using Mat originalCopyMat = originalCopy.GetMat(AccessFlag.WRITE);

        var pts = target.Select(e => new Point2f(e.X, e.Y)).ToArray();
        pts = Geometry.OrderQuadCorners(pts);

        // The outline uses the raw contour points, while the markers below use the ordered
        // corners.
        Cv2.Polylines(originalCopyMat, [target], true, new Scalar(255, 0, 255, 255), thickness: 2);

        // Colours and letters are indexed by the ordered corner position; the four entries match
        // the four vertices guaranteed by FindDocumentCorners.
        Scalar[] colors =
        [
            new Scalar(0, 0, 255, 255),
            new Scalar(0, 255, 0, 255),
            new Scalar(255, 0, 0, 255),
            new Scalar(0, 255, 255, 255),
        ];
        string[] letters =
        [
            EmbeddedStrings.Lookup(-628550263),
            EmbeddedStrings.Lookup(-628550210),
            EmbeddedStrings.Lookup(-628550228),
            EmbeddedStrings.Lookup(-628550233),
        ];

        for (int i = 0; i < pts.Length; ++i)
        {
            // The cast truncates the float coordinates to whole pixels.
            Point p = (Point)pts[i];
            Cv2.Circle(originalCopyMat, p, 6, colors[i], -1, LineTypes.AntiAlias);
            // The label sits 10 pixels right of and 10 pixels above its marker.
            Cv2.PutText(originalCopyMat, letters[i], new Point(p.X + 10, p.Y - 10),
                HersheyFonts.HersheySimplex, 0.6, colors[i], 2, LineTypes.AntiAlias);
        }

        return originalCopy;
    }
}
