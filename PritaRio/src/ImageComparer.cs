/*
 * Scores how alike two frame snapshots look, from 0 upward, with 100 for a perfect match, by
 * mixing four measures: a grey-level SSIM-style structure score, a Lab colour-palette score, a
 * SIFT keypoint match score and a 64-bit wavelet perceptual hash. CalculateDistance first makes
 * sure each snapshot has a colour matrix, downscaled to at most 256 pixels on its longer side. The
 * grey image, palette, hash and descriptors are then computed from that matrix on first use and
 * cached on the snapshot, so later comparisons of the same snapshot reuse them. A per-snapshot
 * lock table guards only the colour-matrix load, and Dispose releases every snapshot recorded in
 * that table.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.Features2D;

internal sealed class ImageComparer : IDistanceCalculator, IDisposable
{
    /// <summary>
    /// One lock per snapshot that has passed through EnsureColorMatAsync, so two loads of the same
    /// snapshot can't both store a colour matrix; _itemLocksGuard serialises access to the
    /// dictionary itself.
    /// </summary>
    private readonly Dictionary<FrameSnapshot, Lock> _itemLocks = [];
    private readonly Lock _itemLocksGuard = new();

    internal static UMat ConvertColor(UMat source, ColorConversionCodes code)
    {
        var result = new UMat();
        Cv2.CvtColor(source, result, code);
        return result;
    }

    internal static UMat CloneImage(UMat source)
    {
        var result = new UMat();
        source.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Both colour matrices must be ready before the worker task runs, because every Compare*
    /// helper reads GetColorMat from the snapshot. Cancellation is checked once when the worker
    /// starts, not between the four measures.
    /// </summary>
    public async Task<double> CalculateDistance(FrameSnapshot first, FrameSnapshot second, CancellationToken cancellationToken = default)
    {
        if (first is null)
        {
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536264));
        }

        if (second is null)
        {
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536288));
        }

        await EnsureColorMatAsync(first, cancellationToken);
        await EnsureColorMatAsync(second, cancellationToken);

        using var firstMat = first.GetColorMat().Clone();
        using var secondMat = second.GetColorMat().Clone();

        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (firstMat.Size() != secondMat.Size())
            {
                Cv2.Resize(secondMat, secondMat, firstMat.Size());
            }

            var structure = CompareStructure(first, second); // SSIM-podobne
            var palette = ComparePalette(first, second, 5);
            var features = CompareFeatures(first, second);
            var hash = CompareHash(first, second);
            // Worked example: structure 0.6 and palette 0.8 give blended 0.21 + 0.52 = 0.73; with
            // features 0.5, best is 0.73 and worst 0.5, so score = 0.584 + 0.1 = 0.684.
            var blended = (structure * 0.35) + (palette * 0.65);

            var best = Math.Max(features, blended);
            var worst = Math.Min(features, blended);
            var score = (best * 0.8) + (worst * 0.2);

            // A strong hash agreement overrides the other measures: with the 0.684 above and hash
            // 0.97, score becomes 0.1368 + 0.776 = 0.9128, returned as 91.28. One differing hash
            // bit gives 63/64 ≈ 0.984, and three give ≈ 0.953, which falls in the 0.93 bracket.
            if (hash >= 0.96)
            {
                score = (score * 0.2) + (hash * 0.8);
            }
            else if (hash >= 0.93)
            {
                score = (score * 0.5) + (hash * 0.5);
            }

            return score * 100.0;
        }, cancellationToken);
    }

    /// <summary>
    /// Double-checked load: the per-item lock is taken to test for a cached matrix, released for
    /// the awaited bitmap load (await is not allowed inside a lock), then taken again to store the
    /// result. If two callers race, both may load, but only the first result is kept and the second
    /// is disposed.
    /// </summary>
    private async Task EnsureColorMatAsync(FrameSnapshot item, CancellationToken cancellationToken)
    {
        Lock? itemLock;
        lock (_itemLocksGuard)
        {
            if (!_itemLocks.TryGetValue(item, out itemLock))
            {
                itemLock = new();
                _itemLocks[item] = itemLock;
            }
        }

        lock (itemLock)
        {
            if (item.GetColorMat() is not null)
            {
                return;
            }
        }

        // The bitmap is requested at 256 pixels, and ScaleDown below still caps the size in case
        // the loader returns something larger.
        using var bitmap = await ImageConverter2.LoadBitmapAsync(item.File, 256, true, cancellationToken);
        using var source = await ImageConversions.BitmapToUMatAsync(bitmap, 4, cancellationToken);
        var converted = ToBgr(source);

        // Scale down to max dimension 256
        var scaled = ScaleDown(converted, 256);
        if (scaled != converted)
        {
            converted.Dispose();
        }
        lock (itemLock)
        {
            if (item.GetColorMat() is null)
            {
                item.SetColorMat(scaled);
            }
            else
            {
                scaled.Dispose();
            }
        }
    }

    private static UMat ToBgr(UMat source)
    {
        return source.Channels() switch
        {
            4 => ConvertColor(source, ColorConversionCodes.BGRA2BGR),
            3 => CloneImage(source),
            1 => ConvertColor(source, ColorConversionCodes.GRAY2BGR),
            _ => throw new NotSupportedException(EmbeddedStrings.Lookup(-628536280) + source.Channels()),
        };
    }

    /// <summary>
    /// Area interpolation shrinks so the longer side equals maxDimension, keeping the aspect ratio;
    /// e.g. 1920x1080 gives scale 0.1333 and 256x144. A new UMat is returned in both branches, so
    /// the caller owns the result separately from source.
    /// </summary>
    private static UMat ScaleDown(UMat source, int maxDimension)
    {
        var width = source.Width;
        var height = source.Height;
        if (width <= maxDimension && height <= maxDimension)
        {
            UMat copy = new();
            source.CopyTo(copy);
            return copy;
        }

        var scale = (double)maxDimension / Math.Max(width, height);
        var newWidth = (int)(width * scale);
        var newHeight = (int)(height * scale);
        var resized = new UMat();
        Cv2.Resize(source, resized, new Size(newWidth, newHeight), 0, 0, InterpolationFlags.Area);
        return resized;
    }

    /// <summary>
    /// Converted to 32-bit float so the squares and products in CompareStructure don't saturate.
    /// The cached instance is returned as is, so callers must clone before altering it.
    /// </summary>
    private static UMat GetGrayMat(FrameSnapshot item)
    {
        if (item.GetGrayMat() is not null)
        {
            return item.GetGrayMat();
        }

        var gray = new UMat();
        Cv2.CvtColor(item.GetColorMat(), gray, ColorConversionCodes.BGR2GRAY);
        gray.ConvertTo(gray, MatType.CV_32F);
        item.SetGrayMat(gray);
        return gray;
    }

    /// <summary>
    /// The palette is built in Lab space so that the Euclidean distances in ComputePalette and
    /// ComparePalette follow perceived colour differences more closely than BGR would.
    /// </summary>
    private static UMat GetPalette(FrameSnapshot item, int clusters)
    {
        var cached = item.GetPaletteMat();
        if (cached is not null)
        {
            return cached;
        }

        using var lab = new UMat();
        Cv2.CvtColor(item.GetColorMat(), lab, ColorConversionCodes.BGR2Lab);
        var palette = ComputePalette(lab, clusters);
        item.SetPaletteMat(palette);
        return palette;
    }

    private static ulong GetHash(FrameSnapshot item)
    {
        var cached = item.GetPerceptualHash();
        if (cached.HasValue)
        {
            return cached.GetValueOrDefault();
        }

        var computed = ComputeHash(item.GetColorMat());
        item.SetPerceptualHash(computed);
        return computed;
    }

    /// <summary>
    /// SIFT with 0 features keeps every detected keypoint; descriptors are 128-float rows, matched
    /// later with L2 distance. Keypoints are cached alongside but not used by CompareFeatures.
    /// </summary>
    private static (UMat, KeyPoint[]) GetFeatures(FrameSnapshot item)
    {
        var cachedDescriptors = item.GetDescriptorMat();
        var cachedKeyPoints = item.GetKeyPoints();
        if (cachedDescriptors is not null && cachedKeyPoints is not null)
        {
            return (cachedDescriptors, cachedKeyPoints);
        }

        using var sift = SIFT.Create(0, 3, 0.04, 10, 1.6);
        var descriptors = new UMat();
        sift.DetectAndCompute(item.GetColorMat(), null, out var keyPoints, descriptors);
        item.SetDescriptorMat(descriptors);
        item.SetKeyPoints(keyPoints);
        return (descriptors, keyPoints);
    }

    private static double CompareFeatures(FrameSnapshot first, FrameSnapshot second)
    {
        var (firstDescriptors, _) = GetFeatures(first);
        var (secondDescriptors, _) = GetFeatures(second);

        if (firstDescriptors.Empty() || secondDescriptors.Empty())
        {
            return 0.0;
        }

        using var matcher = new BFMatcher(NormTypes.L2);
        using var firstMat = firstDescriptors.GetMat(AccessFlag.READ);
        using var secondMat = secondDescriptors.GetMat(AccessFlag.READ);

        // Lowe's ratio test: a match counts only when its nearest neighbour is clearly closer than
        // the second nearest. Entries with fewer than two neighbours are skipped.
        var matches = matcher.KnnMatch(firstMat, secondMat, 2);
        var goodMatches = 0;

        foreach (var match in matches)
        {
            if (match.Length >= 2 && match[0].Distance < 0.75 * match[1].Distance)
            {
                goodMatches++;
            }
        }

        // The score saturates at 80 good matches: 40 matches give 0.5, and 80 or more give 1.0.
        return Math.Min(1.0, goodMatches / 80.0);
    }

    /// <summary>
    /// Structural similarity computed over a 7x7 Gaussian window (sigma 1.5) and averaged over the
    /// map. c1 and c2 equal (0.01*255)² ≈ 6.50 and (0.03*255)² ≈ 58.52, which keep the ratio stable
    /// where means or variances are near zero. Identical inputs give 1, and anti-correlated regions
    /// can push the mean below zero.
    /// </summary>
    private static double CompareStructure(FrameSnapshot first, FrameSnapshot second)
    {
        // Dostarcza podobieństwo typu SSIM
        using var firstGray = GetGrayMat(first).Clone();
        // The cached grey matrices are cloned because the resize below works in place and would
        // otherwise overwrite the snapshot's cache.
        using var secondGray = GetGrayMat(second).Clone();

        if (firstGray.Size() != secondGray.Size())
        {
            Cv2.Resize(secondGray, secondGray, firstGray.Size(), 0, 0, InterpolationFlags.Linear);
        }

        using var mu1 = new Mat();
        using var mu2 = new Mat();
        Cv2.GaussianBlur(firstGray, mu1, new Size(7, 7), 1.5, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(secondGray, mu2, new Size(7, 7), 1.5, 0, BorderTypes.Reflect101);

        using var mu1Sq = mu1.Mul(mu1, 1.0);
        using var mu2Sq = mu2.Mul(mu2, 1.0);
        using var mu1Mu2 = mu1.Mul(mu2, 1.0);

        using var firstSq = new Mat();
        using var secondSq = new Mat();
        using var firstSecond = new Mat();
        Cv2.Multiply(firstGray, firstGray, firstSq);
        Cv2.Multiply(secondGray, secondGray, secondSq);
        Cv2.Multiply(firstGray, secondGray, firstSecond);

        using var sigma1Sq = new Mat();
        using var sigma2Sq = new Mat();
        using var sigma12 = new Mat();
        Cv2.GaussianBlur(firstSq, sigma1Sq, new Size(7, 7), 1.5, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(secondSq, sigma2Sq, new Size(7, 7), 1.5, 0, BorderTypes.Reflect101);
        Cv2.GaussianBlur(firstSecond, sigma12, new Size(7, 7), 1.5, 0, BorderTypes.Reflect101);

        // Variance and covariance follow from E[x²] − E[x]², using the blurred squares minus the
        // squared blurred means.
        Cv2.Subtract(sigma1Sq, mu1Sq, sigma1Sq);
        Cv2.Subtract(sigma2Sq, mu2Sq, sigma2Sq);
        Cv2.Subtract(sigma12, mu1Mu2, sigma12);

        const double c1 = 0.0001 * 255 * 255;
        const double c2 = 0.0009 * 255 * 255;

        using var numeratorLeft = new Mat();
        using var numeratorRight = new Mat();
        using var numerator = new Mat();
        using var denominatorLeft = new Mat();
        using var denominatorRight = new Mat();
        using var denominator = new Mat();

        Cv2.Multiply(mu1Mu2, (Scalar)2.0, numeratorLeft);
        Cv2.Add(numeratorLeft, (Scalar)c1, numeratorLeft);

        Cv2.Multiply(sigma12, (Scalar)2.0, numeratorRight);
        Cv2.Add(numeratorRight, (Scalar)c2, numeratorRight);

        Cv2.Multiply(numeratorLeft, numeratorRight, numerator);

        Cv2.Add(mu1Sq, mu2Sq, denominatorLeft);
        Cv2.Add(denominatorLeft, (Scalar)c1, denominatorLeft);

        Cv2.Add(sigma1Sq, sigma2Sq, denominatorRight);
        Cv2.Add(denominatorRight, (Scalar)c2, denominatorRight);

        Cv2.Multiply(denominatorLeft, denominatorRight, denominator);

        using var ssimMap = new Mat();
        Cv2.Divide(numerator, denominator, ssimMap);

        return Cv2.Mean(ssimMap).Val0;
    }

    /// <summary>
    /// For each colour in the first palette, finds the nearest colour in the second and averages
    /// those distances, so the score is not symmetric in its arguments. The mean distance d maps to
    /// exp(-0.05·d): d = 0 gives 1, d = 20 gives about 0.37.
    /// </summary>
    private static double ComparePalette(FrameSnapshot first, FrameSnapshot second, int clusters)
    {
        var firstPalette = GetPalette(first, clusters);
        var secondPalette = GetPalette(second, clusters);
        var firstCount = firstPalette.Rows;
        var secondCount = secondPalette.Rows;

        var totalDistance = 0.0;
        var count = 0;

        using var firstMat = firstPalette.GetMat(AccessFlag.READ);
        using var secondMat = secondPalette.GetMat(AccessFlag.READ);

        for (var i = 0; i < firstCount; i++)
        {
            var l1 = firstMat.Get<float>(i, 0);
            var a1 = firstMat.Get<float>(i, 1);
            var b1 = firstMat.Get<float>(i, 2);

            var minDistance = double.MaxValue;
            for (var j = 0; j < secondCount; j++)
            {
                var l2 = secondMat.Get<float>(j, 0);
                var a2 = secondMat.Get<float>(j, 1);
                var b2 = secondMat.Get<float>(j, 2);

                double dl = l1 - l2;
                double da = a1 - a2;
                double db = b1 - b2;
                var distance = Math.Sqrt((dl * dl) + (da * da) + (db * db));

                if (distance < minDistance)
                {
                    minDistance = distance;
                }
            }

            totalDistance += minDistance;
            count++;
        }

        return Math.Exp(-(count > 0 ? totalDistance / count : 0) * 0.05);
    }

    private static double CompareHash(FrameSnapshot first, FrameSnapshot second)
    {
        var firstHash = GetHash(first);
        var secondHash = GetHash(second);

        var distance = HammingDistance(firstHash, secondHash);
        return 1.0 - (distance / 64.0);
    }

    /// <summary>
    /// Greyscale, shrink to 32x32, apply one level of the pairwise average/difference transform in
    /// both directions, then take the top-left 8x8 of the low-frequency quadrant. Bit i is set when
    /// coefficient i (row-major) exceeds the median.
    /// </summary>
    private static ulong ComputeHash(UMat source)
    {
        using var gray = new UMat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);

        using var resized = new UMat();
        Cv2.Resize(gray, resized, new Size(32, 32), 0, 0, InterpolationFlags.Linear);

        using var converted = new UMat();
        resized.ConvertTo(converted, MatType.CV_64F);

        var values = new double[32, 32];
        using (var mat = converted.GetMat(AccessFlag.READ))
        {
            for (var row = 0; row < 32; row++)
            {
                for (var col = 0; col < 32; col++)
                {
                    values[row, col] = mat.At<double>(row, col);
                }
            }
        }

        Transform2D(values, 32, 32);

        // Top 8x8 is at indices 0..7, 0..7
        var coefficients = new double[8 * 8];
        var index = 0;
        for (var row = 0; row < 8; row++)
        {
            for (var col = 0; col < 8; col++)
            {
                coefficients[index++] = values[row, col];
            }
        }

        // The median is element 32 of the 64 sorted values, and only strictly larger coefficients
        // set a bit, so at most 31 bits can be 1.
        var median = Median(coefficients);
        var hash = 0UL;
        for (var bit = 0; bit < 64; bit++)
        {
            if (coefficients[bit] > median)
            {
                hash |= 1UL << bit;
            }
        }

        return hash;
    }

    /// <summary>
    /// Rows are transformed first, then columns, in place. After both passes the top-left width/2
    /// by height/2 block holds the averages of each 2x2 pixel block.
    /// </summary>
    private static void Transform2D(double[,] values, int width, int height)
    {
        var rowBuffer = new double[width];
        var columnBuffer = new double[height];

        // Horizontal transform (over rows)
        for (var row = 0; row < height; row++)
        {
            for (var col = 0; col < width; col++)
            {
                rowBuffer[col] = values[row, col];
            }

            Transform1D(rowBuffer, width);

            for (var col = 0; col < width; col++)
            {
                values[row, col] = rowBuffer[col];
            }
        }

        // Vertical transform (over columns)
        for (var col = 0; col < width; col++)
        {
            for (var row = 0; row < height; row++)
            {
                columnBuffer[row] = values[row, col];
            }

            Transform1D(columnBuffer, height);

            for (var row = 0; row < height; row++)
            {
                values[row, col] = columnBuffer[row];
            }
        }
    }

    /// <summary>
    /// Averages of each adjacent pair go in the first half and half-differences in the second; e.g.
    /// [4,2,6,8] becomes [3,7,1,-1]. An odd length leaves the last element at 0.
    /// </summary>
    private static void Transform1D(double[] values, int length)
    {
        var buffer = new double[length];
        var half = length / 2;

        for (var i = 0; i < half; i++)
        {
            var even = values[2 * i];
            var odd = values[(2 * i) + 1];
            buffer[i] = (even + odd) / 2.0;
            buffer[i + half] = (even - odd) / 2.0;
        }

        for (var i = 0; i < length; i++)
        {
            values[i] = buffer[i];
        }
    }

    /// <summary>
    /// Sorting a copy keeps the caller's coefficient order, which maps to bit positions. For an
    /// even length this returns the upper of the two middle values.
    /// </summary>
    private static double Median(double[] values)
    {
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        return sorted[sorted.Length / 2];
    }

    /// <summary>
    /// Each loop clears the lowest set bit, so the loop runs once per differing bit; e.g. 0b1011
    /// takes three iterations and returns 3.
    /// </summary>
    private static int HammingDistance(ulong first, ulong second)
    {
        var difference = first ^ second;
        var count = 0;
        while (difference != 0)
        {
            difference &= difference - 1;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Fixed-iteration k-means over pixels: the image is reshaped to one row per pixel with three
    /// columns, and centres are seeded from evenly spaced samples. For 256x144 and 5 clusters that
    /// is 36864 samples, step 7372, seeds at 0, 7372, …, 29488, so the result is deterministic.
    /// Assignment and averaging then run for 10 rounds.
    /// </summary>
    private static UMat ComputePalette(UMat source, int clusters)
    {
        using var reshaped = source.Reshape(1, source.Rows * source.Cols);
        using var samples = new UMat();
        reshaped.ConvertTo(samples, MatType.CV_32F);
        var sampleCount = samples.Rows;
        if (sampleCount == 0)
        {
            throw new InvalidOperationException(EmbeddedStrings.Lookup(-628536202));
        }

        // Fewer pixels than clusters would give duplicate or out-of-range seeds, so the cluster
        // count is clamped; the returned palette may therefore have fewer than the requested rows.
        clusters = Math.Min(clusters, sampleCount);
        using var samplesMat = samples.GetMat(AccessFlag.READ);
        using var centers = new Mat(clusters, 3, MatType.CV_32F);
        var step = sampleCount / clusters;
        for (var cluster = 0; cluster < clusters; cluster++)
        {
            var sampleIndex = cluster * step;
            if (sampleIndex >= sampleCount)
            {
                sampleIndex = sampleCount - 1;
            }

            centers.Set(cluster, 0, samplesMat.Get<float>(sampleIndex, 0));
            centers.Set(cluster, 1, samplesMat.Get<float>(sampleIndex, 1));
            centers.Set(cluster, 2, samplesMat.Get<float>(sampleIndex, 2));
        }

        var labels = new int[sampleCount];
        for (var iteration = 0; iteration < 10; iteration++)
        {
            for (var sample = 0; sample < sampleCount; sample++)
            {
                var l = samplesMat.Get<float>(sample, 0);
                var a = samplesMat.Get<float>(sample, 1);
                var b = samplesMat.Get<float>(sample, 2);
                var bestCluster = 0;
                var bestDistance = float.MaxValue;
                for (var cluster = 0; cluster < clusters; cluster++)
                {
                    var cl = centers.Get<float>(cluster, 0);
                    var ca = centers.Get<float>(cluster, 1);
                    var cb = centers.Get<float>(cluster, 2);
                    var dl = l - cl;
                    var da = a - ca;
                    var db = b - cb;
                    var distance = (dl * dl) + (da * da) + (db * db);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestCluster = cluster;
                    }
                }

                labels[sample] = bestCluster;
            }

            var sums = new float[clusters, 3];
            var counts = new int[clusters];
            for (var sample = 0; sample < sampleCount; sample++)
            {
                var label = labels[sample];
                counts[label]++;
                sums[label, 0] += samplesMat.Get<float>(sample, 0);
                sums[label, 1] += samplesMat.Get<float>(sample, 1);
                sums[label, 2] += samplesMat.Get<float>(sample, 2);
            }

            for (var cluster = 0; cluster < clusters; cluster++)
            {
                // A cluster that received no samples keeps its previous centre rather than
                // dividing by zero.
                if (counts[cluster] != 0)
                {
                    centers.Set(cluster, 0, sums[cluster, 0] / counts[cluster]);
                    centers.Set(cluster, 1, sums[cluster, 1] / counts[cluster]);
                    centers.Set(cluster, 2, sums[cluster, 2] / counts[cluster]);
                }
            }
        }

        var result = new UMat();
        centers.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Only the snapshots that were keys in _itemLocks are disposed, which takes down their cached
    /// matrices. The lock table itself is not cleared, so the comparer should not be used
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in _itemLocks)
        {
            entry.Key.Dispose();
        }
    }
}
