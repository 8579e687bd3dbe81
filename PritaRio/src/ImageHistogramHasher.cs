/*
 * Computes statistics and a content hash for a 4-channel 8-bit image on a thread-pool task. The
 * image is split into channels to get each channel's minimum and maximum, the mean color and
 * 256-bin histograms. Its raw bytes are then scanned for distinct pixel values and hashed with
 * XxHash64 into a lowercase hex label. Cancellation before starting returns a failed Result, while
 * cancellation during the work throws from the task. Any pixel type other than CV_8UC4 throws
 * NotSupportedException.
 */
using Avalonia.Media;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Size = OpenCvSharp.Size;

internal static class ImageHistogramHasher
{
    public static async Task<Result<ImageStatistics>> ComputeHashAsync(UMat mat, CancellationToken ct)
    {
        const int hist_size = 256;
        if (ct.IsCancellationRequested)
            return Result.Fail(new TaskCanceledException().Message);

        if (mat.Type() != MatType.CV_8UC4)
            throw new NotSupportedException($"The type {mat.Type()} is not supported.");

        var width = mat.Width;
        var height = mat.Height;

        return await Task.Run(() =>
        {
            var stats = new ImageStatistics();
            stats.SetOffsetX(width);
            stats.SetOffsetY(height);
            stats.SetSizeX(width * height);
            stats.SetScale(width / (double)height);
            ct.ThrowIfCancellationRequested();

            Mat[] channels;
            // The split channels are used by index as blue, green, red and alpha, following
            // OpenCV's BGRA channel order.
            using (var readMat = mat.GetMat(AccessFlag.READ))
                Cv2.Split(readMat, out channels);

            using (var redMask = new UMat())
            {
                channels[2].CopyTo(redMask);
                // The channel's minimum goes to SetUpper* and its maximum to SetChannel*.
                Cv2.MinMaxLoc(redMask, out double min, out double max);
                stats.SetUpperRed((byte)min);
                stats.SetChannelR((byte)max);
            }

            using (var greenMask = new UMat())
            {
                channels[1].CopyTo(greenMask);
                Cv2.MinMaxLoc(greenMask, out double min, out double max);
                stats.SetUpperGreen((byte)min);
                stats.SetChannelG((byte)max);
            }

            using (var blueMask = new UMat())
            {
                channels[0].CopyTo(blueMask);
                Cv2.MinMaxLoc(blueMask, out double min, out double max);
                stats.SetUpperBlue((byte)min);
                stats.SetChannelB((byte)max);
            }


            Cv2.MeanStdDev(mat, out var mean, out var stdDev);
            // Mean values come in channel order B, G, R, A, so Val3 is passed as alpha and Val2 as
            // red.
            stats.SetTintColor(Color.FromArgb(
                (byte)Math.Round(mean.Val3),
                (byte)Math.Round(mean.Val2),
                (byte)Math.Round(mean.Val1),
                (byte)Math.Round(mean.Val0)));
            ct.ThrowIfCancellationRequested();
            // 256 bins over [0, 256) give one bin per byte value; the float counts are truncated
            // to int below.
            int[] hist_range = [hist_size];
            Rangef[] ranges = [new Rangef(0, 256)];
            int[] channel = [0];
            using var blueHist = new Mat();
            using var greenHist = new Mat();
            using var redHist = new Mat();
            using var alphaHist = new Mat();
            Cv2.CalcHist([channels[0]], channel, null, blueHist, 1, hist_range, ranges);
            Cv2.CalcHist([channels[1]], channel, null, greenHist, 1, hist_range, ranges);
            Cv2.CalcHist([channels[2]], channel, null, redHist, 1, hist_range, ranges);
            Cv2.CalcHist([channels[3]], channel, null, alphaHist, 1, hist_range, ranges);


            for (int i = 0; i < hist_size; i++)
            {
                // The arrays returned by the histogram getters must hold at least 256 entries.
                stats.GetHistogramBlue()[i] = (int)blueHist.At<float>(i);
                stats.GetHistogramGreen()[i] = (int)greenHist.At<float>(i);
                stats.GetHistogramRed()[i] = (int)redHist.At<float>(i);
                stats.GetHistogramAlpha()[i] = (int)alphaHist.At<float>(i);
            }
            ct.ThrowIfCancellationRequested();

            var widthByChannel = width * 4;
            // The copy reads height × width × 4 contiguous bytes, so the mat's rows must be stored
            // without padding.
            var imageData = new byte[height * widthByChannel];
            using (var matCur = mat.GetMat(AccessFlag.READ))
                Marshal.Copy(matCur.Data, imageData, 0, imageData.Length);

            var uniqueColors = new HashSet<uint>();
            for (int y = 0; y < height; y++)
            {
                int rowOffset = y * widthByChannel;
                for (int x = 0; x < width; x++)
                {
                    int pixelPos = rowOffset + (x * 4);

                    // Packs the B, G, R, A bytes as ARGB: bytes 10, 20, 30, 255 give 0xFF1E140A.
                    uint pixelValue = (uint)(imageData[pixelPos + 3] << 24 | imageData[pixelPos + 2] << 16 | imageData[pixelPos + 1] << 8 | imageData[pixelPos]);
                    uniqueColors.Add(pixelValue);
                }
            }

            stats.SetSizeY(uniqueColors.Count);

            byte[] hashBytes = BitConverter.GetBytes(XxHash64.HashToUInt64(imageData.AsSpan()));

            // Reversing on big-endian machines keeps the hash bytes little-endian, so the
            // 16-character label is the same on any platform.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(hashBytes);

            stats.Label = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();

            foreach (var channel2 in channels)
            {
                channel2.Dispose();
            }

            return Result.Ok(stats);
        }, ct).ConfigureAwait(false);
    }
}
