/*
 * Decides whether two frames hold identical pixels, returning 100 on a match and 0 otherwise,
 * including when their sizes differ. Size, format and a 64-bit xxHash of the raw pixel bytes are
 * loaded lazily and cached on each FrameSnapshot. Access is serialized by a per-snapshot lock
 * taken from a dictionary that one global lock guards. Files are decoded outside the locks, so
 * concurrent calls may decode the same file twice, and only the first stored result is kept.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;

/// <summary>
/// Compares frames by a hash of their pixel contents.
/// If the pixel dimensions differ the method will shortcut.
/// </summary>
internal sealed class ImageHashComparer : IDistanceCalculator
{
    /// <summary>
    /// One lock exists per snapshot; this class never removes entries, so the dictionary grows with
    /// every distinct snapshot compared.
    /// </summary>
    private readonly Dictionary<FrameSnapshot, Lock> _cacheLocks = new();
    private readonly Lock _cacheWriteGuard = new();

    public async Task<double> CalculateDistance(
        FrameSnapshot itemOne, FrameSnapshot itemTwo, CancellationToken ct = default)
    {
        if (itemOne == null)
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536264));
        if (itemTwo == null)
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536288));

        // Metadata is loaded before hashing so a size mismatch skips the costlier hash work.
        await LoadMetadataAsync(itemOne, ct);
        await LoadMetadataAsync(itemTwo, ct);

        if (itemOne.GetPixelSize() != itemTwo.GetPixelSize())
            return 0;

        await EnsureHashedAsync(itemOne, ct);
        await EnsureHashedAsync(itemTwo, ct);

        // Equal 8-byte hashes count as identical frames, so a hash collision also yields 100.
        return itemOne.GetPixelHash()!.AsSpan().SequenceEqual(itemTwo.GetPixelHash()) ? 100 : 0;
    }

    private async Task LoadMetadataAsync(FrameSnapshot item, CancellationToken ct)
    {
        Lock? loadLock;
        lock (_cacheWriteGuard)
        {
            // The lock is created under the global guard so concurrent callers for the same item
            // share one Lock instance.
            if (!_cacheLocks.TryGetValue(item, out loadLock))
            {
                loadLock = new();
                _cacheLocks[item] = loadLock;
            }
        }

        lock (loadLock)
        {
            if (item.GetPixelSize().HasValue)
                return;
        }

        // Decoding happens outside the item lock so a slow load does not block other readers; the
        // three metadata values are then set together.
        using var bitmap = await ImageConverter2.LoadBitmapAsync(item.File, null, true, ct);

        lock (loadLock)
        {
            // This re-check keeps values that another call stored while this one was loading.
            if (!item.GetPixelSize().HasValue)
            {
                item.SetPixelSize(bitmap.PixelSize);
                item.SetPixelFormat(bitmap.Format);
                item.SetAlphaFormat(bitmap.AlphaFormat);
            }
        }
    }

    private async Task EnsureHashedAsync(FrameSnapshot item, CancellationToken ct)
    {
        Lock? loadLock;
        lock (_cacheWriteGuard)
        {
            if (!_cacheLocks.TryGetValue(item, out loadLock))
            {
                loadLock = new();
                _cacheLocks[item] = loadLock;
            }
        }

        lock (loadLock)
        {
            if (item.GetPixelHash() != null)
                return;
        }

        using var bitmap = await ImageConverter2.LoadBitmapAsync(item.File, null, true, ct);
        // BitConverter produces machine byte order; reversing on big-endian hosts keeps the stored
        // hash little-endian.
        byte[] hash = BitConverter.GetBytes(XxHash64.HashToUInt64(BitmapToBytes(bitmap)));
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(hash);

        lock (loadLock)
        {
            if (item.GetPixelHash() == null)
            {
                item.SetPixelHash(hash);
            }
        }
    }

    private static byte[] BitmapToBytes(Bitmap bitmap)
    {
        int width = bitmap.PixelSize.Width;
        int height = bitmap.PixelSize.Height;

        var format = bitmap.Format;
        if (!format.HasValue)
            throw new InvalidOperationException(EmbeddedStrings.Lookup(-628535332));

        int bytesPerPixel = GetBytesPerPixel(format.Value);
        // No row padding is assumed. For example, 100 pixels of Bgra8888 make a 400-byte stride,
        // and 100x50 pixels need a 20000-byte buffer.
        int stride = width * bytesPerPixel;
        byte[] bytes = new byte[stride * height];

        // The array is pinned so the native copy can write to a fixed address; the handle is freed
        // even if the copy throws.
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), bytes.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        return bytes;
    }

    /// <summary>
    /// Only these four formats are supported; any other format throws, and the exception propagates
    /// out of CalculateDistance.
    /// </summary>
    private static int GetBytesPerPixel(Avalonia.Platform.PixelFormat format)
    {
        if (format.Equals(Avalonia.Platform.PixelFormat.Bgra8888))
        {
            return 4;
        }
        if (format.Equals(Avalonia.Platform.PixelFormat.Rgba8888))
        {
            return 4;
        }
        if (format.Equals(Avalonia.Platform.PixelFormat.Rgb32))
        {
            return 4;
        }
        if (format.Equals(Avalonia.Platform.PixelFormat.Rgb565))
        {
            return 2;
        }

        throw new NotSupportedException($"{EmbeddedStrings.Lookup(-628550716)}{format}");
    }
}
