/*
 * Reads a Bgra8888 bitmap into a managed byte array, then on a worker thread walks each pixel
 * once, filling per-channel counts, channel sums, extremes and a set of distinct packed colors
 * into a ColorKeyingSettings. The average color becomes the fill color, and a lowercase hex
 * XxHash64 of the raw pixels becomes the name. Cancellation is polled before and after the copy
 * and at every pixel, giving a failed Result instead of an exception.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FluentResults;
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal static class BitmapAnalyzer
{
    /// <summary>
    /// Only Bgra8888 images are accepted; any other format throws NotSupportedException rather than
    /// returning a failed Result.
    /// </summary>
    public static async Task<Result<ColorKeyingSettings>> AnalyzeAsync(Bitmap image, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Result.Fail<ColorKeyingSettings>(new TaskCanceledException().Message);

        var width = image.PixelSize.Width;
        var height = image.PixelSize.Height;

        if (image.Format != PixelFormat.Bgra8888)
            throw new NotSupportedException($"Unsupported format: {image.Format}");

        var byteProssessed = 4;
        // Rows are packed with no padding: a 100-pixel-wide image gives 400-byte rows, so pixel
        // (3, 2) starts at byte 2*400 + 3*4 = 812.
        var rowBytes = width * byteProssessed;
        var pixelsData = new byte[height * rowBytes];

        // Pinning keeps the array at a fixed address while CopyPixels writes through a raw
        // pointer; the finally block unpins it even if the copy throws.
        var handle = GCHandle.Alloc(pixelsData, GCHandleType.Pinned);
        try
        {
            image.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), pixelsData.Length, rowBytes);
        }
        finally
        {
            handle.Free();
        }

        if (cancellationToken.IsCancellationRequested) return Result.Fail<ColorKeyingSettings>(new TaskCanceledException().Message);

        return await Task.Run(() =>
        {
            var result = new ColorKeyingSettings();

            result.SetMinRed(width);
            result.SetMaxRed(height);
            result.SetMinGreen(width * height);
            result.SetTolerance((double)width / height);

            byte r, g, b, a;
            // Sums are long because an int would overflow past about 8.4 million pixels whose
            // channel is 255.
            long rSum = 0, gSum = 0, bSum = 0, aSum = 0;
            int x, y, index;
            int yByProssessed;
            int xStart;

            var uniqueColorsSet = new HashSet<uint>();

            for (y = 0; y < height; y++)
            {
                yByProssessed = y * rowBytes;
                for (x = 0; x < width; x++)
                {
                    if (cancellationToken.IsCancellationRequested) return Result.Fail<ColorKeyingSettings>(new TaskCanceledException().Message);

                    xStart = yByProssessed + x * byteProssessed;
                    b = pixelsData[xStart + 0];
                    g = pixelsData[xStart + 1];
                    r = pixelsData[xStart + 2];
                    a = pixelsData[xStart + 3];

                    result.GetRedLookup()[r]++;
                    result.GetGreenLookup()[g]++;
                    result.GetAlphaLookup()[b]++;
                    result.GetBlueLookup()[a]++;

                    rSum += r;
                    gSum += g;
                    bSum += b;
                    aSum += a;

                    if (r < result.GetMaxBlue()) result.SetMaxBlue(r);
                    if (g < result.GetMaxAlpha()) result.SetMaxAlpha(g);
                    if (b < result.GetMaxGreenByte()) result.SetMaxGreenByte(b);
                    if (r > result.GetMinBlue()) result.SetMinBlue(r);
                    if (g > result.GetMinAlpha()) result.SetMinAlpha(g);
                    if (b > result.GetMinGreenByte()) result.SetMinGreenByte(b);

                    // Packs A, R, G, B into 32 bits; alpha of 128 or more makes the int negative,
                    // but the uint cast keeps the same bits, so distinct colors stay distinct.
                    index = (a << 24) | (r << 16) | (g << 8) | b;
                    uniqueColorsSet.Add((uint)index);
                }
            }

            result.SetMaxGreen(uniqueColorsSet.Count);
            result.SetFillColor(new Color((byte)(aSum / result.GetMinGreen()),
                                          (byte)(rSum / result.GetMinGreen()),
                                          (byte)(gSum / result.GetMinGreen()),
                                          (byte)(bSum / result.GetMinGreen())));

            var backToBytes = BitConverter.GetBytes(XxHash64.HashToUInt64(pixelsData));
            // Reversing on big-endian machines gives the hex name the same byte order on every
            // platform.
            if (!BitConverter.IsLittleEndian) Array.Reverse(backToBytes);
            result.Name = BitConverter.ToString(backToBytes).Replace("-", string.Empty).ToLowerInvariant();

            return Result.Ok(result);
        });
    }
}
