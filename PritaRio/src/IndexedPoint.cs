/*
 * Immutable pairing of an integer index with a position.
 */
using Avalonia;

internal readonly struct IndexedPoint(int index, Point position)
{
    public readonly int Index = index;
    public readonly Point Position = position;
}
