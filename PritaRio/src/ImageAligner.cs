/*
 * Aligns a four-channel template to an image by detecting and matching features and fitting a
 * rotation, uniform scale and shift that carry template points onto image points. All three public
 * methods share the same pipeline: grayscale conversion, a detector and norm chosen from the
 * method, descriptor matching, then a RANSAC partial-affine estimate. Deskew keeps only the
 * rotation and turns the template in place about its centre. AlignImages and AlignWithRegions warp
 * the whole template into the image frame and return a template and image pair of equal size.
 * Every failure path returns fresh copies of the inputs with a ratio of 0.
 */
using System;
using System.IO;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Features2D;

internal static class ImageAligner
{
    /// <summary>
    /// Rotates a copy of the template by the angle that maps it onto the image, ignoring the fitted
    /// scale and shift. The second item of the result holds the match ratio, not a scale.
    /// </summary>
    public static (UMat aligned, double scaleRatio) Deskew(UMat image, UMat templ, FeatureMethod method)
    {
        using UMat grayimage = new UMat(); using UMat templategray = new UMat(); Feature2D detector;
        // Both inputs must be four-channel, since the BGRA to gray conversion needs an alpha
        // channel and transparentAround later splits four channels.
        Cv2.CvtColor(image, grayimage, ColorConversionCodes.BGRA2GRAY);
        Cv2.CvtColor(templ, templategray, ColorConversionCodes.BGRA2GRAY);

        NormTypes matchModel = NormTypes.L2; // SIFT and SURF
        switch (method)
        {
            case FeatureMethod.SIFT:
                detector = SIFT.Create(0, 3, 0.04, 10, 1.6);
                matchModel = NormTypes.L2; // better for SIFT/SURF
                break;

            case FeatureMethod.AKAZE:
                detector = AKAZE.Create(AKAZEDescriptorType.MLDB, 0, 3, 0.001f, 4, 4, KAZEDiffusivityType.DiffPmG2);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;

            // Any method other than SIFT or AKAZE falls through to ORB, capped here at 500
            // features.
            default:
                detector = ORB.Create(500, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;
        }

        using UMat descr1 = new UMat(); using UMat descr2 = new UMat();
        detector.DetectAndCompute(grayimage, null, out KeyPoint[] kp1, descr1);
        detector.DetectAndCompute(templategray, null, out KeyPoint[] kp2, descr2);

        using Mat d1 = descr1.GetMat(AccessFlag.READ); using Mat d2 = descr2.GetMat(AccessFlag.READ);

        // On failure the caller gets a new copy of the template, never the input itself, and a
        // ratio of 0.
        if (d1.Empty() || d2.Empty() || kp1.Length == 0 || kp2.Length == 0) {
            UMat empt = new UMat(); templ.CopyTo(empt);
            return (empt, 0);
        }

        // Match
        var matches = new BFMatcher(matchModel, crossCheck: true).Match(d1, d2).OrderBy(m => m.Distance).ToArray();
        // The matcher ran with cross-check on, so only pairs that are each other's best match
        // survive; fewer than four of them counts as failure.
        if (matches.Length < 4) { UMat empt = new UMat(); templ.CopyTo(empt); return (empt, 0); }

        // The ratio is taken over the larger keypoint set; for example, 120 matches against 400
        // image and 300 template keypoints gives 0.3.
        double matchRatio = (double)matches.Length / Math.Max(kp1.Length, kp2.Length);
        // Image descriptors were the query set and template descriptors the train set, so TrainIdx
        // indexes kp2 and QueryIdx indexes kp1.
        var templatePoints = matches.Select(m => kp2[m.TrainIdx].Pt).ToArray();
        var imagePoints = matches.Select(m => kp1[m.QueryIdx].Pt).ToArray();

        // The matrix maps template coordinates onto image coordinates. The partial affine model allows only rotation,
        // uniform scale and shift. RANSAC uses a 3 px reprojection threshold, 2000 iterations,
        // 0.99 confidence and 10 refinement iterations.
        using var m = Cv2.EstimateAffinePartial2D(InputArray.Create(templatePoints), InputArray.Create(imagePoints), null, RobustEstimationAlgorithms.RANSAC, 3.0, 2000, 0.99, 10);

        // RANSAC yields an empty matrix when no consensus set is found, which is handled like a
        // failed match.
        if (m == null || m.Empty()) { UMat empt = new UMat(); templ.CopyTo(empt); return (empt, 0); }

        // For a partial affine matrix [a −b; b a], atan2(m01, m00) gives an angle for which
        // GetRotationMatrix2D rebuilds that same rotation without its scale.
        double a = m.At<double>(0, 0); double angle = Math.Atan2(m.At<double>(0, 1), a) * 180 / Math.PI;

        // The rotation is about the template centre with scale 1 and the output keeps the template
        // size, so rotated corners fall outside and are clipped; the uncovered border is filled
        // fully transparent.
        using var rot = Cv2.GetRotationMatrix2D(new Point2f(templ.Width / 2f, templ.Height / 2f), angle, 1.0);
        UMat rotated = new UMat(); Cv2.WarpAffine(templ, rotated, rot, new Size(templ.Width, templ.Height), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(0, 0, 0, 0));

        // Pixels whose interpolated alpha is 1 or less become fully transparent, and a 3×3 erosion
        // trims the blended rim left by linear warping.
        transparentAround(rotated, 1, 1, 0, true);
        return (rotated, matchRatio);
    }

    /// <summary>
    /// Like AlignImages, but features are detected only inside the optional regions, up to 2000 ORB
    /// features are taken, and matches pass Lowe's ratio test instead of cross-checking.
    /// </summary>
    public static (UMat aligned, UMat templ, double scaleRatio) AlignWithRegions(UMat image, UMat templ, FeatureMethod method, bool cropToOverlap, Rect? imageROI, Rect? templROI)
    {
        using UMat grayimage = new UMat(); using UMat templategray = new UMat(); Feature2D detector;
        Cv2.CvtColor(image, grayimage, ColorConversionCodes.BGRA2GRAY);
        Cv2.CvtColor(templ, templategray, ColorConversionCodes.BGRA2GRAY);

        NormTypes matchModel = NormTypes.L2; // SIFT and SURF
        switch (method)
        {
            case FeatureMethod.SIFT:
                detector = SIFT.Create(0, 3, 0.04, 10, 1.6);
                matchModel = NormTypes.L2; // better for SIFT/SURF
                break;

            case FeatureMethod.AKAZE:
                detector = AKAZE.Create(AKAZEDescriptorType.MLDB, 0, 3, 0.001f, 4, 4, KAZEDiffusivityType.DiffPmG2);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;

            default:
                detector = ORB.Create(2000, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;
        }

        // The region Mats are views over the grayscale data, so each rectangle must lie inside its
        // image.
        using var mat1 = grayimage.GetMat(AccessFlag.READ);
        using var mat2 = templategray.GetMat(AccessFlag.READ);
        using Mat m1Sub = imageROI.HasValue ? new Mat(mat1, imageROI.Value) : mat1;
        using Mat m2Sub = templROI.HasValue ? new Mat(mat2, templROI.Value) : mat2;

        KeyPoint[] kp1;
        using Mat descr1 = new Mat();
        using (var tmpDescr1 = new UMat())
        {
            // Keypoints come back in region-local coordinates; they are shifted to full-image
            // coordinates below.
            detector.DetectAndCompute(m1Sub, null, out kp1, tmpDescr1);
            tmpDescr1.CopyTo(descr1);
        }

        KeyPoint[] kp2;
        using Mat descr2 = new Mat();
        using (var tmpDescr2 = new UMat())
        {
            detector.DetectAndCompute(m2Sub, null, out kp2, tmpDescr2);
            tmpDescr2.CopyTo(descr2);
        }

        // The fallback pair is ordered template first, image second, matching the order of the
        // normal return.
        if (descr1.Empty() || descr2.Empty() || kp1.Length == 0 || kp2.Length == 0)
        {
            UMat e1 = new UMat(); templ.CopyTo(e1);
            UMat e2 = new UMat(); image.CopyTo(e2);
            return (e1, e2, 0);
        }

        // Offsetting by the region origin makes the fitted transform relate full-image
        // coordinates, which the warp below relies on.
        if (imageROI.HasValue)
        {
            Rect r = imageROI.Value;
            for (int i = 0; i < kp1.Length; i++) kp1[i].Pt = new Point2f(kp1[i].Pt.X + r.X, kp1[i].Pt.Y + r.Y);
        }
        if (templROI.HasValue)
        {
            Rect r = templROI.Value;
            for (int i = 0; i < kp2.Length; i++) kp2[i].Pt = new Point2f(kp2[i].Pt.X + r.X, kp2[i].Pt.Y + r.Y);
        }

        // Only the 800 strongest keypoints by detector response are kept on each side.
        int maxKp = 800;
        int[] top1 = Enumerable.Range(0, kp1.Length).OrderByDescending(i => kp1[i].Response).Take(maxKp).ToArray();
        int[] top2 = Enumerable.Range(0, kp2.Length).OrderByDescending(i => kp2[i].Response).Take(maxKp).ToArray();

        // Rows are copied in the same order as the kept keypoints, so row i of the descriptor Mat
        // describes imageKeypoints[i] and match indices refer to the trimmed arrays.
        using var imageDescriptors = new Mat(top1.Length, descr1.Cols, descr1.Type());
        KeyPoint[] imageKeypoints = new KeyPoint[top1.Length];
        if (top1.Length > 0)
        {
            var descrAcc1 = descr1.AsRows<byte>();
            var dstAcc1 = imageDescriptors.AsRows<byte>();
            for (int i = 0; i < top1.Length; i++)
            {
                imageKeypoints[i] = kp1[top1[i]];
                descrAcc1[top1[i]].CopyTo(dstAcc1[i]);
            }
        }
        kp1 = imageKeypoints;

        using var templateDescriptors = new Mat(top2.Length, descr2.Cols, descr2.Type());
        KeyPoint[] templateKeypoints = new KeyPoint[top2.Length];
        if (top2.Length > 0)
        {
            var descrAcc2 = descr2.AsRows<byte>();
            var dstAcc2 = templateDescriptors.AsRows<byte>();
            for (int i = 0; i < top2.Length; i++)
            {
                templateKeypoints[i] = kp2[top2[i]];
                descrAcc2[top2[i]].CopyTo(dstAcc2[i]);
            }
        }
        kp2 = templateKeypoints;

        // This only triggers when a side had no keypoints left after trimming.
        if (imageDescriptors.Empty() || templateDescriptors.Empty())
        {
            UMat e1 = new UMat(); templ.CopyTo(e1);
            UMat e2 = new UMat(); image.CopyTo(e2);
            return (e1, e2, 0);
        }

        using var matcher = new BFMatcher(matchModel, crossCheck: false);
        // Lowe's ratio test keeps the best match only when it is clearly better than the second
        // best; distances 30 and 50 pass (30 < 37.5), 40 and 50 do not. Pairs with fewer than two
        // neighbours are dropped.
        var matches = matcher.KnnMatch(imageDescriptors, templateDescriptors, 2)
                             .Where(p => p.Length == 2 && p[0].Distance < 0.75 * p[1].Distance)
                             .Select(p => p[0])
                             .ToArray();

        if (matches.Length < 4) { UMat e1 = new UMat(); templ.CopyTo(e1); UMat e2 = new UMat(); image.CopyTo(e2); return (e1, e2, 0); }

        // The ratio uses trimmed counts, so the denominator is at most 800.
        double matchRatio = (double)matches.Length / Math.Max(kp1.Length, kp2.Length);
        var templatePoints = matches.Select(m => kp2[m.TrainIdx].Pt).ToArray();
        var imagePoints = matches.Select(m => kp1[m.QueryIdx].Pt).ToArray();


        // Only Partial 2D Affine
        using var m = Cv2.EstimateAffinePartial2D(InputArray.Create(templatePoints), InputArray.Create(imagePoints), null, RobustEstimationAlgorithms.RANSAC, 3.0, 2000, 0.99, 10);
        if (m == null || m.Empty()) { UMat e1 = new UMat(); templ.CopyTo(e1); UMat e2 = new UMat(); image.CopyTo(e2); return (e1, e2, 0); }

        // Save matrix elements into normal doubles immediately
        double m00 = m.At<double>(0, 0);
        double m01 = m.At<double>(0, 1);
        double m02 = m.At<double>(0, 2);
        double m12 = m.At<double>(1, 2);

        // AFFINE
        var corners = new Point2f[] { new Point2f(0, 0), new Point2f(templ.Width, 0), new Point2f(templ.Width, templ.Height), new Point2f(0, templ.Height) }
                      .Select(p => new Point2f(
                            (float)(m00 * p.X + m01 * p.Y + m02),
                            (float)(m.At<double>(1, 0) * p.X + m.At<double>(1, 1) * p.Y + m12)
                        )).ToArray();

        // The bounding box of the warped template corners, in image coordinates.
        float minX = corners.Min(p => p.X), minY = corners.Min(p => p.Y);
        float maxX = corners.Max(p => p.X), maxY = corners.Max(p => p.Y);
        // Example: a 100×50 template shifted by (20, −10) spans x 20..120 and y −10..40, giving
        // minX 20, minY −10 and a 100×50 canvas.
        var newSize = new Size((int)Math.Ceiling(maxX - minX), (int)Math.Ceiling(maxY - minY));

        // SHIFTING
        using var adjustM = m.Clone();
        // Subtracting the box origin moves the warped template onto a canvas that starts at (minX,
        // minY) in image coordinates, so nothing is cut off.
        adjustM.Set(0, 2, m.At<double>(0, 2) - minX);
        adjustM.Set(1, 2, m.At<double>(1, 2) - minY);

        using var combined = new UMat();
        // Areas not covered by the template stay fully transparent.
        Cv2.WarpAffine(templ, combined, adjustM, newSize, InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(0, 0, 0, 0));

        UMat templOut; UMat imageOut;

        // Cropping puts the warped template on a transparent canvas the size of the image, and the
        // image is returned unchanged.
        if (cropToOverlap)
        {
            imageOut = new UMat(); image.CopyTo(imageOut);
            templOut = new UMat(image.Size(), combined.Type(), new Scalar(0, 0, 0, 0));
            // ox and oy are where the image origin lies inside the canvas when the box starts left
            // of or above the image; the int casts truncate, so fractional offsets are dropped.
            int ox = Math.Max(0, (int)(-minX));
            int oy = Math.Max(0, (int)(-minY));
            // This is where the warped template starts inside the image when it lies right of or below it.
            int dx = Math.Max(0, (int)minX);
            int dy = Math.Max(0, (int)minY);
            // The copy is clamped both to what remains of the image past its offset and to what
            // remains of combined past its offset.
            int roiW = Math.Min(image.Width - dx, combined.Width - ox);
            int roiH = Math.Min(image.Height - dy, combined.Height - oy);

            // Example: with the box above, a 300×200 image gives ox 0, oy 10, dx 20, dy 0, and a
            // 100×40 block copied to (20, 0). With no overlap the template output stays fully
            // transparent.
            if (roiW > 0 && roiH > 0)
            {
                Rect src = new Rect(ox, oy, roiW, roiH);
                Rect dst = new Rect(dx, dy, roiW, roiH);
                using var src1 = new UMat(combined, src);
                using var dst1 = new UMat(templOut, dst);
                src1.CopyTo(dst1);
            }
        }
        else
        {
            // ORIGINAL FRAME
            templOut = new UMat();
            // Pads the canvas on top and left by the box origin when it is positive, placing the
            // template where it belongs in image coordinates.
            Cv2.CopyMakeBorder(combined, templOut, Math.Max(0, (int)Math.Round(minY)), 0, Math.Max(0, (int)Math.Round(minX)), 0, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
            var img2 = new UMat();

            // When the box starts above or left of the image, the image is padded by that amount
            // so both share one origin.
            int padTop = Math.Max(0, (int)Math.Round(-minY));
            // Bottom and right padding come from the canvas size minus the image size and the
            // leading pad, clamped at 0.
            int padBottom = Math.Max(0, newSize.Height - image.Height - padTop);
            int padLeft = Math.Max(0, (int)Math.Round(-minX));
            int padRight = Math.Max(0, newSize.Width - image.Width - padLeft);

            Cv2.CopyMakeBorder(image, img2, padTop, padBottom, padLeft, padRight, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
            imageOut = img2;
        }


        // COMMON SIZE
        if (cropToOverlap)
        {
            // On the crop path both outputs are already image-sized, so the common region covers
            // all of each; fresh copies replace the disposed originals.
            int finalW = Math.Min(templOut.Width, imageOut.Width);
            int finalH = Math.Min(templOut.Height, imageOut.Height);
            Rect commonROI = new Rect(0, 0, finalW, finalH);

            using var t1 = new UMat(templOut, commonROI);
            using var i1 = new UMat(imageOut, commonROI);
            var t2 = new UMat(); var i2 = new UMat();
            t1.CopyTo(t2); i1.CopyTo(i2);
            templOut.Dispose(); imageOut.Dispose();

            templOut = t2; imageOut = i2;
        }
        else
        {
            // Pads each output at the bottom and right with transparent pixels so both reach the
            // larger width and height.
            int finalW = Math.Max(templOut.Width, imageOut.Width);
            int finalH = Math.Max(templOut.Height, imageOut.Height);
            Cv2.CopyMakeBorder(templOut, templOut, 0, finalH - templOut.Height, 0, finalW - templOut.Width, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
            Cv2.CopyMakeBorder(imageOut, imageOut, 0, finalH - imageOut.Height, 0, finalW - imageOut.Width, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
        }

        return (templOut, imageOut, matchRatio);
    }

    /// <summary>
    /// Sets alpha to 255 where it exceeds transparency and 0 elsewhere, optionally erodes or
    /// dilates that mask by square kernels of side 2n+1, and can zero the colour channels where the
    /// mask is 0.
    /// </summary>
    private static void transparentAround(UMat image, int transparency, int erode, int dilate, bool maskColors)
    {
        Mat[] channels;
        // The mapped Mat is released before the merge below writes back into the same UMat.
        using (Mat img_rgb = image.GetMat(AccessFlag.READ | AccessFlag.WRITE)) Cv2.Split(img_rgb, out channels);
        using Mat r = channels[0], g = channels[1], b = channels[2], alpha = channels[3];

        using Mat newAlpha = new Mat();
        // A binary threshold gives 255 only for alpha strictly greater than transparency.
        Cv2.Threshold(alpha, newAlpha, transparency, 255, ThresholdTypes.Binary);
        if (erode > 0) using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2 * erode + 1, 2 * erode + 1)))
                Cv2.Erode(newAlpha, newAlpha, kernel, iterations: 1);
        if (dilate > 0) using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2 * dilate + 1, 2 * dilate + 1)))
                Cv2.Dilate(newAlpha, newAlpha, kernel, iterations: 1);

        // The cleaned mask replaces the original alpha channel.
        newAlpha.CopyTo(alpha);

        // MIX transparent
        if (maskColors)
        {
            // ANDing with a 0/255 mask zeroes colour where the pixel is now transparent and keeps
            // it unchanged elsewhere.
            Cv2.BitwiseAnd(r, newAlpha, r);
            Cv2.BitwiseAnd(g, newAlpha, g);
            Cv2.BitwiseAnd(b, newAlpha, b);
        }

        using Mat merged = image.GetMat(AccessFlag.WRITE);
        // The four channels are merged back into the UMat passed in, so the caller's image is
        // changed in place.
        Cv2.Merge(new[] { r, g, b, alpha }, merged);
    }

    /// <summary>
    /// Aligns the full template to the full image using cross-checked matches and returns the
    /// warped template and the image at one common size, cropped to the image frame or padded to
    /// cover both.
    /// </summary>
    public static (UMat aligned, UMat templ, double scaleRatio) AlignImages(UMat image, UMat templ, FeatureMethod method, bool cropToOverlap)
    {
        using UMat grayimage = new UMat(); using UMat templategray = new UMat(); Feature2D detector;
        Cv2.CvtColor(image, grayimage, ColorConversionCodes.BGRA2GRAY);
        Cv2.CvtColor(templ, templategray, ColorConversionCodes.BGRA2GRAY);

        NormTypes matchModel = NormTypes.L2; // SIFT and SURF
        switch (method)
        {
            case FeatureMethod.SIFT:
                detector = SIFT.Create(0, 3, 0.04, 10, 1.6);
                matchModel = NormTypes.L2; // better for SIFT/SURF
                break;

            case FeatureMethod.AKAZE:
                detector = AKAZE.Create(AKAZEDescriptorType.MLDB, 0, 3, 0.001f, 4, 4, KAZEDiffusivityType.DiffPmG2);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;

            default:
                detector = ORB.Create(500, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20);
                matchModel = NormTypes.Hamming; // better for binary descriptors
                break;
        }

        using UMat descr1 = new UMat(); using UMat descr2 = new UMat();
        // Keypoints are detected over the whole of each image, unlike AlignWithRegions.
        detector.DetectAndCompute(grayimage, null, out KeyPoint[] kp1, descr1);
        detector.DetectAndCompute(templategray, null, out KeyPoint[] kp2, descr2);

        using Mat d1 = descr1.GetMat(AccessFlag.READ); using Mat d2 = descr2.GetMat(AccessFlag.READ);

        if (d1.Empty() || d2.Empty() || kp1.Length == 0 || kp2.Length == 0)
        {
            UMat e1 = new UMat(); templ.CopyTo(e1);
            UMat e2 = new UMat(); image.CopyTo(e2);
            return (e1, e2, 0);
        }

        // Match
        var matches = new BFMatcher(matchModel, crossCheck: true).Match(d1, d2).OrderBy(m => m.Distance).ToArray();
        
        // Cross-check keeps only mutual best matches; fewer than four of them is treated as
        // failure.
        if (matches.Length < 4) { UMat e1 = new UMat(); templ.CopyTo(e1); UMat e2 = new UMat(); image.CopyTo(e2); return (e1, e2, 0); }

        double matchRatio = (double)matches.Length / Math.Max(kp1.Length, kp2.Length);
        var templatePoints = matches.Select(m => kp2[m.TrainIdx].Pt).ToArray();
        var imagePoints = matches.Select(m => kp1[m.QueryIdx].Pt).ToArray();


        // Only Partial 2D Affine
        using var mat = Cv2.EstimateAffinePartial2D(InputArray.Create(templatePoints), InputArray.Create(imagePoints), null, RobustEstimationAlgorithms.RANSAC, 3.0, 2000, 0.99, 10);
        if (mat == null || mat.Empty()) { UMat e1 = new UMat(); templ.CopyTo(e1); UMat e2 = new UMat(); image.CopyTo(e2); return (e1, e2, 0); }

        // Save matrix elements into normal doubles immediately
        double m00 = mat.At<double>(0, 0);
        double m01 = mat.At<double>(0, 1);
        double m02 = mat.At<double>(0, 2);
        double m12 = mat.At<double>(1, 2);

        // AFFINE
        var corners = new Point2f[] { new Point2f(0, 0), new Point2f(templ.Width, 0), new Point2f(templ.Width, templ.Height), new Point2f(0, templ.Height) }
                      .Select(p => new Point2f(
                            (float)(m00 * p.X + m01 * p.Y + m02),
                            (float)(mat.At<double>(1, 0) * p.X + mat.At<double>(1, 1) * p.Y + m12)
                        )).ToArray();

        float minX = corners.Min(p => p.X), minY = corners.Min(p => p.Y);
        float maxX = corners.Max(p => p.X), maxY = corners.Max(p => p.Y);
        var newSize = new Size((int)Math.Ceiling(maxX - minX), (int)Math.Ceiling(maxY - minY));

        // SHIFTING
        using var adjustM = mat.Clone();
        // Same shift as in AlignWithRegions: the canvas origin becomes (minX, minY) in image
        // coordinates.
        adjustM.Set(0, 2, mat.At<double>(0, 2) - minX);
        adjustM.Set(1, 2, mat.At<double>(1, 2) - minY);

        using var combined = new UMat();
        Cv2.WarpAffine(templ, combined, adjustM, newSize, InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(0, 0, 0, 0));

        UMat templOut; UMat imageOut;

        if (cropToOverlap)
        {
            imageOut = new UMat(); image.CopyTo(imageOut);
            templOut = new UMat(image.Size(), combined.Type(), new Scalar(0, 0, 0, 0));

            // Same offsets as in AlignWithRegions; here the block is copied through mapped Mats
            // instead of UMat regions.
            int ox = Math.Max(0, (int)(-minX));
            int oy = Math.Max(0, (int)(-minY));
            int dx = Math.Max(0, (int)minX);
            int dy = Math.Max(0, (int)minY);
            int roiW = Math.Min(image.Width - dx, combined.Width - ox);
            int roiH = Math.Min(image.Height - dy, combined.Height - oy);

            if (roiW > 0 && roiH > 0)
            {
                Rect src = new Rect(ox, oy, roiW, roiH);
                Rect dst = new Rect(dx, dy, roiW, roiH);

                // Both mappings stay alive until the copy finishes, and the write mapping carries
                // the result back into templOut.
                using var srcMat = combined.GetMat(AccessFlag.READ);
                using var dstMat = templOut.GetMat(AccessFlag.WRITE);

                srcMat[src].CopyTo(dstMat[dst]);
            }
        }
        else
        {
            // ORIGINAL FRAME
            templOut = new UMat();
            // The template is padded only by a positive box origin, while the image below is
            // padded by a negative one.
            Cv2.CopyMakeBorder(combined, templOut, Math.Max(0, (int)Math.Round(minY)), 0, Math.Max(0, (int)Math.Round(minX)), 0, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
            var img2 = new UMat();

            var padTop = Math.Max(0, (int)Math.Round(-minY));
            // The inputs are already whole numbers, so rounding leaves these pads the same as the
            // integer forms in AlignWithRegions.
            var padBottom = Math.Max(0, (int)Math.Round((double)newSize.Height - image.Height - padTop));
            var padLeft = Math.Max(0, (int)Math.Round(-minX));
            var padRight = Math.Max(0, (int)Math.Round((double)newSize.Width - image.Width - padLeft));

            Cv2.CopyMakeBorder(image, img2, padTop, padBottom, padLeft, padRight, BorderTypes.Constant, new Scalar(0, 0, 0, 0));
            imageOut = img2;
        }

        // Unlike AlignWithRegions, no final resize step runs here, so on the padded path the two
        // outputs can differ in size.
        return (templOut, imageOut, matchRatio);
    }
}
