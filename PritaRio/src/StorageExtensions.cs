/*
 * Compares two storage files by their local paths, and walks a folder tree breadth-first as an
 * async stream. The walk dequeues one folder at a time, yields each item that passes the optional
 * filter, and queues subfolders only when recursing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia.Platform.Storage;


internal static class StorageExtensions {
    public static bool AreSameLocalFile(IStorageFile first, IStorageFile second) {
        string? firstPath = first.TryGetLocalPath();
        string? secondPath = second.TryGetLocalPath();

        // Files without a local path never count as the same, even when both lack one.
        if (firstPath is null || secondPath is null) {
            return false;
        }
        // Ordinal case-insensitive comparison, so "C:\A.txt" and "c:\a.txt" match.
        return StringComparer.OrdinalIgnoreCase.Equals(firstPath, secondPath);
    }


    public static async IAsyncEnumerable<IStorageItem> EnumerateItemsAsync(
        this IStorageFolder folder,
        Predicate<IStorageItem>? filter,
        bool recurse,
        bool includeRoot,
        [EnumeratorCancellation]CancellationToken cancellationToken
    ) {
        Queue<IStorageFolder> pending = new(
            collection: new SingleItemList<IStorageFolder>(folder)
        );

        // The root is filtered separately because the loop only yields children of queued folders.
        if (includeRoot && (filter is null || filter(folder))) {
            yield return folder;
        }

        while (pending.Count > 0) {
            IStorageFolder current = pending.Dequeue();

            await foreach (IStorageItem item in current.GetItemsAsync()) {
                // Cancellation is checked per item, so scanning an empty folder never throws here.
                cancellationToken.ThrowIfCancellationRequested();

                if (filter is null || filter(item)) {
                    yield return item;
                }

                // Subfolders are queued even when the filter rejects them, so the filter hides
                // items but never prunes the walk.
                if (recurse) {
                    if (item is IStorageFolder subFolder) {
                        pending.Enqueue(subFolder);
                    }
                }
            }
        }
    }
}
