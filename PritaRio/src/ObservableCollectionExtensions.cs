/*
 * Adds bulk insert and remove helpers to ObservableCollection. They loop over the single-item
 * Insert, Remove and RemoveAt calls, so each affected item raises its own change notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

internal static class ObservableCollectionExtensions
{
    public static void InsertRange<T>(
        this ObservableCollection<T> collection,
        int index,
        IEnumerable<T> items)
    {
        // The index may equal Count, which appends the items at the end.
        if (index < 0 || index > collection.Count)
        {
            throw new ArgumentOutOfRangeException(EmbeddedStrings.Lookup(-628532237));
        }

        foreach (T item in items)
        {
            // Post-incrementing keeps the input order: inserting [a,b] at 1 into [x,y] gives
            // [x,a,b,y].
            collection.Insert(index++, item);
        }
    }

    public static int RemoveItems<T>(
        this ObservableCollection<T> collection,
        IEnumerable<T> items)
    {
        int removed = 0;
        foreach (T item in items)
        {
            // Remove drops only the first equal element, so a value listed twice in items removes
            // two occurrences; only successful removals are counted.
            if (collection.Remove(item))
            {
                removed++;
            }
        }

        return removed;
    }

    public static void RemoveAll<T>(
        this ObservableCollection<T> collection,
        Predicate<T> match)
    {
        // Walking backwards keeps the indexes of unchecked items valid after each RemoveAt.
        for (int i = collection.Count - 1; i >= 0; i--)
        {
            if (match(collection[i]))
            {
                collection.RemoveAt(i);
            }
        }
    }

    public static void RemoveRange<T>(
        this ObservableCollection<T> collection,
        int index,
        int count)
    {
        // The index must point at an existing item.
        if (index < 0 || index >= collection.Count)
        {
            throw new ArgumentOutOfRangeException(EmbeddedStrings.Lookup(-628532250));
        }

        if (count < 0 || (index + count) > collection.Count)
        {
            throw new ArgumentOutOfRangeException(EmbeddedStrings.Lookup(-628532243));
        }

        while (count-- > 0)
        {
            // Removing at the same index repeatedly takes the next item each time, because later
            // items shift down.
            collection.RemoveAt(index);
        }
    }
}
