/*
 * Splits a 32-bit unsigned value into four bytes, most significant first.
 */
using System;

internal static class UIntExtensions {
    /// <summary>
    /// For example, 0x01020304 gives the bytes 1, 2, 3, 4.
    /// </summary>
    public static byte[] ToBigEndianBytes(this UInt32 as_) {
        return new byte[] {
                (byte)(as_ >> 24),
                (byte)(as_ >> 16),
                (byte)(as_ >> 8),
                (byte)(as_)
        };
    }
}
