/*
 * Compares two objects, first by reference, then through IComparable when both sides implement it,
 * and last through Equals.
 */
using System;

/// <summary> 
/// Tiny helper for comparing values.
/// </summary>
internal static class ObjectComparison
{
    /// <summary>
    /// Returns false only when exactly one side is null. It returns null when Equals reports a
    /// difference. For example, AreEqual(1, 1L) throws inside Int32.CompareTo, falls back to
    /// Equals, and returns null.
    /// </summary>
    public static bool? AreEqual(object? a, object? b)
    {
        if (ReferenceEquals(a, b)) 
        {
            return true;
        }
        if (a is null || b is null) 
        {
            return false;
        }

        // Exceptions from CompareTo, such as those from mismatched types, are swallowed so the
        // Equals fallback runs.
        try
        {
            if (a is IComparable comparableA && b is IComparable comparableB)
            {
                return comparableA.CompareTo(comparableB) == 0;
            }
        }
        catch (Exception)
        {}
        if (a.Equals(b))
        {
            return true;
        }
        else 
        {
            return null;
        }
    }

    /// <summary>
    /// Null sorts first. Unequal values without a usable CompareTo give 1 whichever order they are
    /// passed in.
    /// </summary>
    public static int Compare(object? a, object? b)
    {
        if (ReferenceEquals(a, b))
        {
            return 0;
        }
        if (a is null)
        {
            return -1;
        }
        if (b is null)
        {
            return 1;
        }

        try
        {
            if (a is IComparable comparableA && b is IComparable comparableB)
            {
                return comparableA.CompareTo(comparableB);
            }
        }
        catch (Exception)
        {}
        
        if (!a.Equals(b))
        {
            return 1;
        }
        
        return 0;
    }
}
