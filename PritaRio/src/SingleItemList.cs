/*
 * Read-only list over exactly one element. It implements the generic and non-generic collection
 * and list interfaces explicitly, so it can be used wherever an IList, ICollection<T> or
 * IReadOnlyList<T> is expected. Count is always 1, index 0 is the only valid index, and every
 * mutating member throws NotSupportedException. Enumeration uses a nested enumerator that yields
 * the stored item once.
 */
using System;
using Avalonia.Data;

internal sealed class SingleItemList<T0> : System.Collections.IEnumerable, System.Collections.ICollection, System.Collections.IList, System.Collections.Generic.IEnumerable<T0>, System.Collections.Generic.IReadOnlyCollection<T0>, System.Collections.Generic.IReadOnlyList<T0>, System.Collections.Generic.ICollection<T0>, System.Collections.Generic.IList<T0>
{
    private readonly T0 item;

    public SingleItemList(T0 value)
    {
        item = value;
    }
    
    /// <summary>
    /// Each call builds a new enumerator, so repeated or overlapping loops never share a moved
    /// flag.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);

    int System.Collections.ICollection.Count => 1;

    bool System.Collections.ICollection.IsSynchronized => false;

    object System.Collections.ICollection.SyncRoot => this;

    /// <summary>
    /// Writes the item at array[index] without further checks; an out-of-range index or an
    /// incompatible element type makes SetValue throw.
    /// </summary>
    void System.Collections.ICollection.CopyTo(System.Array array, int index) => array.SetValue(item, index);

    object System.Collections.IList.this[int index]
    {
        get
        {
            // Any index other than 0, including negatives, throws IndexOutOfRangeException.
            if (index != 0) throw new System.IndexOutOfRangeException();
            return item!;
        }
        set => throw new System.NotSupportedException();
    }

    bool System.Collections.IList.IsFixedSize => true;

    bool System.Collections.IList.IsReadOnly => true;

    int System.Collections.IList.Add(object? value) => throw new System.NotSupportedException();

    void System.Collections.IList.Clear() => throw new System.NotSupportedException();

    /// <summary>
    /// The argument is cast to T0 before comparing, so a value of another type makes the cast throw
    /// rather than return false.
    /// </summary>
    bool System.Collections.IList.Contains(object? value) => System.Collections.Generic.EqualityComparer<T0>.Default.Equals(item, (T0?)value);

    /// <summary>
    /// Returns 0 on a match and -1 otherwise; for a list holding 5, IndexOf(5) is 0 and IndexOf(6)
    /// is -1.
    /// </summary>
    int System.Collections.IList.IndexOf(object? value)
    {
        if (!System.Collections.Generic.EqualityComparer<T0>.Default.Equals(item, (T0?)value))
        {
            return -1;
        }

        return 0;
    }

    void System.Collections.IList.Insert(int index, object? value) => throw new System.NotSupportedException();

    void System.Collections.IList.Remove(object? value) => throw new System.NotSupportedException();

    void System.Collections.IList.RemoveAt(int index) => throw new System.NotSupportedException();

    /// <summary>
    /// Same enumerator type as the non-generic path, so both interfaces enumerate identically.
    /// </summary>
    System.Collections.Generic.IEnumerator<T0> System.Collections.Generic.IEnumerable<T0>.GetEnumerator() => new SingleItemEnumerator(item);

    int System.Collections.Generic.IReadOnlyCollection<T0>.Count => 1;

    T0 System.Collections.Generic.IReadOnlyList<T0>.this[int index]
    {
        get
        {
            if (index != 0) throw new System.IndexOutOfRangeException();
            return item;
        }
    }

    int System.Collections.Generic.ICollection<T0>.Count => 1;

    bool System.Collections.Generic.ICollection<T0>.IsReadOnly => true;

    void System.Collections.Generic.ICollection<T0>.Add(T0 value) => throw new System.NotSupportedException();

    void System.Collections.Generic.ICollection<T0>.Clear() => throw new System.NotSupportedException();

    bool System.Collections.Generic.ICollection<T0>.Contains(T0 value) => System.Collections.Generic.EqualityComparer<T0>.Default.Equals(item, value);

    /// <summary>
    /// Needs index &lt; array.Length; otherwise the array indexer throws IndexOutOfRangeException.
    /// </summary>
    void System.Collections.Generic.ICollection<T0>.CopyTo(T0[] array, int index) => array[index] = item;

    bool System.Collections.Generic.ICollection<T0>.Remove(T0 value) => throw new System.NotSupportedException();

    T0 System.Collections.Generic.IList<T0>.this[int index]
    {
        get
        {
            if (index != 0) throw new System.IndexOutOfRangeException();
            return item;
        }
        set => throw new System.NotSupportedException();
    }

    int System.Collections.Generic.IList<T0>.IndexOf(T0 value)
    {
        if (!System.Collections.Generic.EqualityComparer<T0>.Default.Equals(item, value))
        {
            return -1;
        }

        return 0;
    }

    void System.Collections.Generic.IList<T0>.Insert(int index, T0 value) => throw new System.NotSupportedException();

    void System.Collections.Generic.IList<T0>.RemoveAt(int index) => throw new System.NotSupportedException();

    /// <summary>
    /// Yields its item exactly once: the first MoveNext returns true and later calls return false
    /// until Reset.
    /// </summary>
    private sealed class SingleItemEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<T0>
    {
        private readonly T0 item;

        private bool moved;

        public SingleItemEnumerator(T0 value)
        {
            item = value;
        }

        /// <summary>
        /// Current returns the item whatever the position, even before the first MoveNext or after
        /// the end.
        /// </summary>
        object? System.Collections.IEnumerator.Current => item;

        T0 System.Collections.Generic.IEnumerator<T0>.Current => item;

        bool System.Collections.IEnumerator.MoveNext()
        {
            if (!moved)
            {
                // The assignment sets moved and yields true in one expression.
                return moved = true;
            }

            return false;
        }

        void System.Collections.IEnumerator.Reset() => moved = false;

        /// <summary>
        /// Holds no resources, so Dispose does nothing.
        /// </summary>
        void System.IDisposable.Dispose()
        {
        }
    }
}
