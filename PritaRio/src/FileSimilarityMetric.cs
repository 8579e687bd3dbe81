/*
 * Compares two files by size and then by an xxHash64 digest of their full contents, scoring 100 on
 * a match and 0 otherwise. Size and hash are cached on each FrameSnapshot, so later comparisons of
 * the same snapshot skip the disk. A per-snapshot Lock, created on demand under a shared guard,
 * protects each check-and-store of a cached value. The slow read or hash runs outside that lock,
 * so two callers may both compute a value, but only the first to finish stores it.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

internal sealed class FileSimilarityMetric : IDistanceCalculator
{
    /// <summary>
    /// One lock per snapshot, added on first use and kept for the lifetime of this metric.
    /// </summary>
    private readonly Dictionary<FrameSnapshot, Lock> _fileLocks = new();
    /// <summary>
    /// Guards the dictionary itself, which is not thread-safe; it is held only for the lookup or
    /// insert.
    /// </summary>
    private readonly Lock _fileLocksGuard = new();

    public async Task<double> CalculateDistance(FrameSnapshot firstFile, FrameSnapshot secondFile,
        CancellationToken ct = default)
    {
        if (firstFile == null)
        {
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536264));
        }

        if (secondFile == null)
        {
            throw new ArgumentNullException(EmbeddedStrings.Lookup(-628536288));
        }

        await EnsureSizedAsync(firstFile, ct);
        await EnsureSizedAsync(secondFile, ct);

        var firstSize = firstFile.GetFileSize();
        var secondSize = secondFile.GetFileSize();

        // Files of different sizes cannot have equal content, so hashing is skipped; for example,
        // 1024 and 1025 bytes give 0 without reading either file.
        if (firstSize != secondSize)
        {
            return 0;
        }

        await EnsureHashedAsync(firstFile, ct);
        await EnsureHashedAsync(secondFile, ct);

        // The score is all-or-nothing: equal 64-bit digests give 100, and any other result gives
        // 0.
        return firstFile.GetFileHash() == secondFile.GetFileHash() ? 100 : 0;
    }

    // Load file Size if not stored,
    // store for future Invocations;
    private async Task EnsureSizedAsync(FrameSnapshot file, CancellationToken ct)
    {
        Lock fileLock;
        lock (_fileLocksGuard)
        {
            if (!_fileLocks.TryGetValue(file, out fileLock))
            {
                fileLock = new Lock();
                _fileLocks[file] = fileLock;
            }
        }

        lock (fileLock)
        {
            if (file.GetFileSize() is not null)
            {
                return;
            }
        }

        // The property read is awaited outside the lock, because a lock cannot be held across an
        // await.
        var props = await file.File.GetBasicPropertiesAsync();
        var size = props.Size;

        // Checks again because another caller may have stored a size during the await; the first
        // stored value is kept.
        lock (fileLock)
        {
            if (file.GetFileSize() is null)
            {
                file.SetFileSize(size);
            }
        }
    }

    private async Task EnsureHashedAsync(FrameSnapshot file, CancellationToken ct)
    {
        Lock fileLock;
        lock (_fileLocksGuard)
        {
            if (!_fileLocks.TryGetValue(file, out fileLock))
            {
                fileLock = new Lock();
                _fileLocks[file] = fileLock;
            }
        }

        lock (fileLock)
        {
            if (file.GetFileHash() is not null)
            {
                return;
            }
        }

        // Same pattern as sizing: hash outside the lock, then store only if no other caller got
        // there first.
        var hash = await CalculateXxhAsync(file.File, ct);

        lock (fileLock)
        {
            if (file.GetFileHash() is null)
            {
                file.SetFileHash(hash);
            }
        }
    }

    private static async Task<ulong> CalculateXxhAsync(IStorageFile file,
        CancellationToken ct = default)
    {
        await using var source = await file.OpenReadAsync();
        var hasher = new XxHash64();
        // 64 KiB chunks are read; ReadAsync returns 0 at end of stream, ending the loop.
        var buffer = new byte[64 * 1024];

        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            // Only the bytes actually read are appended, so a final 10-byte chunk adds 10 bytes,
            // not the whole buffer.
            hasher.Append(buffer.AsSpan(0, read));
        }

        return hasher.GetCurrentHashAsUInt64();
    }
}
