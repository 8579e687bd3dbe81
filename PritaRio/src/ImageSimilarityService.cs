/// <summary>
/// Scores how alike two frame snapshots look, on a 0–100 scale, by mixing a 64-bit perceptual hash
/// with a 48-byte colour signature. Both values are cached on each snapshot. CalculateDistance
/// first has EnsureHashesAsync give both snapshots both values, loading each image at 32×32 and
/// filling only what is missing. The hash comes from a one-level Haar transform of the greyscale
/// pixels, cut at the median of an 8×8 coefficient block. The colour signature is the RGB of a 4×4
/// thumbnail. A per-snapshot lock table, guarded by its own gate, serialises reads and writes of
/// the cached values.
/// </summary>
internal sealed class ImageSimilarityService : IDistanceCalculator, System.IDisposable {
    /// <summary>
    /// One lock per snapshot, created on first use and never removed, so every snapshot ever scored
    /// stays in this table until Dispose.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<FrameSnapshot, System.Threading.Lock> imageLocks = new System.Collections.Generic.Dictionary<FrameSnapshot, System.Threading.Lock>();
    private readonly System.Threading.Lock imageLocksGate = new System.Threading.Lock();

    public async System.Threading.Tasks.Task<double> CalculateDistance(FrameSnapshot first, FrameSnapshot second, System.Threading.CancellationToken token = default(System.Threading.CancellationToken)) {
        if (first == null)
        {
            throw new System.ArgumentNullException(EmbeddedStrings.Lookup(-628536264));
        }
        if (second == null)
        {
            throw new System.ArgumentNullException(EmbeddedStrings.Lookup(-628536288));
        }
        // Both snapshots must carry a hash and a signature before the similarity helpers run,
        // because they read them with .Value and index the arrays directly.
        await EnsureHashesAsync(first, token);
        await EnsureHashesAsync(second, token);
        double hashSimilarity = GetHashSimilarity(first, second);
        double colorSimilarity = GetColorSimilarity(first, second);
        // Higher means more alike: identical images give 100. For example, a hash similarity of
        // 0.75 and a colour similarity of 0.5 give (0.6 + 0.1) × 100 = 70.
        return (hashSimilarity * 0.8 + colorSimilarity * 0.2) * 100.0;
    }

    /// <summary>
    /// Lazy-compute and cache hash per-image. Safe under parallel calls.
    /// </summary>
    private async System.Threading.Tasks.Task EnsureHashesAsync(FrameSnapshot image, System.Threading.CancellationToken token) {
        System.Threading.Lock imageLock;
        // The gate only guards the dictionary, so two callers asking for the same snapshot get the
        // same lock object.
        lock (imageLocksGate)
        {
            if (!imageLocks.TryGetValue(image, out imageLock))
            {
                imageLock = new System.Threading.Lock();
                imageLocks[image] = imageLock;
            }
        }
        lock (imageLock)
        {
            if (image.GetPerceptualHash().HasValue && image.GetColorSignature() != null)
            {
                return;
            }
        }
        using System.IO.Stream stream = await ImageConverter2.ConvertToStreamAsync(image.File, 32, true, token);
        using ImageMagick.MagickImage magickImage = new ImageMagick.MagickImage(stream);
        // The 32×32 size matches the fixed 32×32 loop in ComputeHashFromGray; IgnoreAspectRatio
        // forces exactly that size.
        magickImage.Resize(new ImageMagick.MagickGeometry(32u, 32u)
        {
            IgnoreAspectRatio = true
        });
        // TrueColor gives three colour channels for ComputeColorSignature to read as 0, 1 and 2.
        magickImage.ColorType = ImageMagick.ColorType.TrueColor;
        byte[] colorSignature = image.GetColorSignature();
        ulong? hash = image.GetPerceptualHash();
        if (colorSignature == null)
        {
            colorSignature = ComputeColorSignature(magickImage);
        }
        if (!hash.HasValue)
        {
            hash = ComputePerceptualHash(magickImage);
        }
        lock (imageLock)
        {
            if (image.GetColorSignature() == null)
            {
                image.SetColorSignature(colorSignature);
            }
            if (!image.GetPerceptualHash().HasValue)
            {
                image.SetPerceptualHash(hash);
            }
        }
    }

    private static byte[] ComputeColorSignature(ImageMagick.IMagickImage<byte> image) {
        int index;
        // Works on a clone so the 32×32 image stays intact for the perceptual hash.
        ImageMagick.IMagickImage<byte> thumbnail = image.Clone();
        try
        {
            thumbnail.Resize(new ImageMagick.MagickGeometry(4u, 4u)
            {
                IgnoreAspectRatio = true
            });
            // 4 × 4 pixels × 3 channels = 48 bytes, stored row by row as R, G, B per pixel.
            byte[] signature = new byte[48];
            index = 0;
            ImageMagick.IPixelCollection<byte> pixels = thumbnail.GetPixels();
            for (int j = 0; j < 4; j++)
            {
                for (int k = 0; k < 4; k++)
                {
                    ImageMagick.IPixel<byte> pixel = pixels.GetPixel(k, j);
                    signature[index++] = pixel.GetChannel(0u);
                    signature[index++] = pixel.GetChannel(1u);
                    signature[index++] = pixel.GetChannel(2u);
                }
            }
            return signature;
        }
        finally
        {
            if (thumbnail != null)
            {
                ((System.IDisposable)thumbnail).Dispose();
            }
        }
    }

    private static ulong ComputePerceptualHash(ImageMagick.IMagickImage<byte> image) {
        using ImageMagick.MagickImage magickImage = (ImageMagick.MagickImage)image.Clone();
        magickImage.ColorType = ImageMagick.ColorType.Grayscale;
        return ComputeHashFromGray(magickImage);
    }

    private static ulong ComputeHashFromGray(ImageMagick.MagickImage image) {
        // Loads grey values as [row, column], so GetPixel takes (x = k, y = j).
        double[,] coefficients = new double[32, 32];
        ImageMagick.IPixelCollection<byte> pixels = image.GetPixels();
        for (int j = 0; j < 32; j++)
        {
            for (int k = 0; k < 32; k++)
            {
                coefficients[j, k] = pixels.GetPixel(k, j).GetChannel(0u);
            }
        }
        // A single Haar level, so the 8×8 block read below holds averages of 2×2 pixel blocks from
        // the image's top-left 16×16 pixels.
        Transform2D(coefficients, 32, 32);
        double[] lowFrequency = new double[64];
        int next = 0;
        for (int l = 0; l < 8; l++)
        {
            for (int m = 0; m < 8; m++)
            {
                lowFrequency[next++] = coefficients[l, m];
            }
        }
        double median = Median(lowFrequency);
        ulong hash = 0uL;
        for (int n = 0; n < 64; n++)
        {
            // Strictly greater than sorted[32], so at most 31 of the 64 bits can be set.
            if (lowFrequency[n] > median)
            {
                hash |= 1uL << n;
            }
        }
        return hash;
    }

    /// <summary>
    /// Transforms every row in place, then every column of that result.
    /// </summary>
    private static void Transform2D(double[,] values, int width, int height) {
        int line;
        double[] row = new double[width];
        double[] column = new double[height];
        for (line = 0; line < height; line++)
        {
            for (int i = 0; i < width; i++)
            {
                row[i] = values[line, i];
            }
            HaarTransform(row, width);
            for (int k = 0; k < width; k++)
            {
                values[line, k] = row[k];
            }
        }
        for (line = 0; line < width; line++)
        {
            for (int j = 0; j < height; j++)
            {
                column[j] = values[j, line];
            }
            HaarTransform(column, height);
            for (int k = 0; k < height; k++)
            {
                values[k, line] = column[k];
            }
        }
    }

    /// <summary>
    /// Pairwise averages go to the first half and half-differences to the second; e.g. [4, 2]
    /// becomes [3, 1]. An odd length leaves the last slot 0.
    /// </summary>
    private static void HaarTransform(double[] values, int length) {
        int i;
        double[] result = new double[length];
        int half = length / 2;
        for (i = 0; i < half; i++)
        {
            double even = values[2 * i];
            double odd = values[2 * i + 1];
            result[i] = (even + odd) / 2.0;
            result[i + half] = (even - odd) / 2.0;
        }
        for (i = 0; i < length; i++)
        {
            values[i] = result[i];
        }
    }

    private static double Median(double[] values) {
        double[] sorted = (double[])values.Clone();
        System.Array.Sort(sorted);
        // For an even count this is the upper of the two middle values, e.g. index 32 of 64.
        return sorted[sorted.Length / 2];
    }

    private static double GetHashSimilarity(FrameSnapshot first, FrameSnapshot second) {
        ulong firstHash = first.GetPerceptualHash().Value;
        ulong secondHash = second.GetPerceptualHash().Value;
        int differingBits = HammingDistance(firstHash, secondHash);
        // For example, 16 differing bits give 1 − 16/64 = 0.75.
        return 1.0 - differingBits / 64.0;
    }

    private static double GetColorSimilarity(FrameSnapshot first, FrameSnapshot second) {
        byte[] firstSignature = first.GetColorSignature();
        byte[] secondSignature = second.GetColorSignature();
        double sumOfSquares = 0.0;
        // Iterates over the first signature's length and assumes the second is at least as long;
        // both are 48 bytes when computed here.
        for (int i = 0; i < firstSignature.Length; i++)
        {
            int delta = firstSignature[i] - secondSignature[i];
            sumOfSquares += delta * delta;
        }
        // Maps Euclidean RGB distance d to e^(−d/100): identical signatures give 1, and d = 100
        // gives about 0.37.
        return System.Math.Exp(0.0 - System.Math.Sqrt(sumOfSquares) * 0.01);
    }

    private static int HammingDistance(ulong first, ulong second) {
        ulong differing = first ^ second;
        int count = 0;
        while (differing != 0)
        {
            // Clears the lowest set bit each pass, so the loop runs once per differing bit; e.g.
            // 1011 XOR 0001 = 1010 takes two passes.
            differing &= differing - 1;
            count++;
        }
        return count;
    }

    public void Dispose() {
        // Disposes every snapshot that was registered in the lock table, i.e. every image that was
        // passed to CalculateDistance.
        foreach (System.Collections.Generic.KeyValuePair<FrameSnapshot, System.Threading.Lock> item in imageLocks)
        {
            item.Key.Dispose();
        }
    }
}
