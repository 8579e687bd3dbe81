/*
 * Keeps a bounded list of values with a cursor into it, for back and forward navigation. Add
 * truncates everything ahead of the cursor, trims the oldest entries to stay under the limit and
 * moves the cursor to the new last entry. Back and Forward only move the cursor. Lookups return
 * default(T) when there is nothing to give, except NextOrCurrent and PreviousOrCurrent, which
 * index directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class History<T>
{
    private readonly bool allowDuplicates;
    private readonly int maxCount;
    private List<T> items = new List<T>();
    /// <summary>
    /// A value of -1 marks an empty history. After the first Add, the index always points at an
    /// existing entry.
    /// </summary>
    private int index = -1;
    public History(int limit, bool newOnlyNewValues = false)
    {
        // When the flag is true, Add removes an earlier equal entry before appending, so each
        // value appears at most once.
        allowDuplicates = newOnlyNewValues;
        maxCount = limit;
    }
    public bool AllowDuplicates()
    {
        return allowDuplicates;
    }
    public int MaxCount()
    {
        return maxCount;
    }
    public bool CanGoBack()
    {
        // Both checks require at least two entries, because a single entry has nowhere to move.
        if (items.Count > 1)
        {
            return index > 0;
        }
        return false;
    }
    public bool CanGoForward()
    {
        if (items.Count > 1)
        {
            return index < items.Count - 1;
        }
        return false;
    }
    /// <summary>
    /// Each access wraps the current list. Add replaces the list whenever it was non-empty, so a
    /// wrapper held across an Add keeps showing the older entries.
    /// </summary>
    public IReadOnlyList<T> Items => items.AsReadOnly();
    public T? Current()
    {
        if (items.Count == 0 || index < 0)
        {
            return default(T);
        }
        return items[index];
    }
    public T? Next()
    {
        if (!CanGoForward())
        {
            return default(T);
        }
        return items[index + 1];
    }
    /// <summary>
    /// On an empty history these index -1 or 0 and throw, unlike Current, which returns default.
    /// </summary>
    public T NextOrCurrent => items[Math.Min(items.Count - 1, index + 1)];
    public T? Previous()
    {
        if (!CanGoBack())
        {
            return default(T);
        }
        return items[index - 1];
    }
    public T PreviousOrCurrent => items[Math.Max(0, index - 1)];
    public void Add(T value)
    {
        if (items.Count != 0)
        {
            // The clamp puts the cursor back in range before it is used for slicing.
            index = Math.Clamp(index, 0, items.Count - 1);
            if (AllowDuplicates())
            {
                int existingIndex = items.IndexOf(value);
                if (existingIndex >= 0)
                {
                    items.RemoveAt(existingIndex);
                    // Removing an entry at or before the cursor shifts the cursor left. Example:
                    // with the flag on, [a,b,c] at index 2 plus Add(a) becomes [b,c] at index 1,
                    // then [b,c,a]. With [a,b] at index 0, Add(a) leaves index -1, so Take(0)
                    // empties the list and the result is [a].
                    if (existingIndex <= index)
                    {
                        index--;
                    }
                }
            }
            // Entries after the cursor are dropped, so adding after going Back discards the
            // forward entries. Example: [a,b,c] at index 1 plus Add(d) gives [a,b,d].
            items = items.Take(index + 1).ToList();
            if (items.Count >= MaxCount())
            {
                // Keeps MaxCount - 1 entries so the append stays within the limit. Example: limit
                // 3 and [a,b,c] plus Add(d) gives [b,c,d].
                items = items.TakeLast(MaxCount() - 1).ToList();
            }
        }
        items.Add(value);
        index = items.Count - 1;
    }
    public T? Back()
    {
        if (!CanGoBack())
        {
            return default(T);
        }
        // The cursor moves before Current is read, so the entry returned is the one now under the
        // cursor.
        index--;
        return Current();
    }
    public T? Forward()
    {
        if (!CanGoForward())
        {
            return default(T);
        }
        index++;
        return Current();
    }
}
