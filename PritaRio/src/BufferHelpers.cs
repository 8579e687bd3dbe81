/*
 * Reinterprets a value's storage as TElement items, either as a read-only span or as one element
 * by reference; neither checks that length or index fit.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed class BufferHelpers
{
    internal static ReadOnlySpan<TElement> CreateSpan<TBuffer, TElement>(in TBuffer buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), length);

    internal static ref TElement RefAt<TBuffer, TElement>(ref TBuffer buffer, int index)
        => ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
}
