/*
 * Holds bytes in a list, passing each through DecodeByte or EncodeByte along with its position, so
 * a byte is read back with the same index it was written at.
 */
using System;
using System.Collections.Generic;

internal sealed partial class ByteList : IPageBuffer, IDisposable
{
    private List<byte> bytes = new List<byte>();

    public ByteList()
    {
    }

    public int GetLength()
    {
        return bytes.Count;
    }

    public void Reset()
    {
        bytes.Clear();
    }

    public IPageBuffer Duplicate()
    {
        return new ByteList();
    }

    public void Dispose()
    {
        Reset();
        bytes = null;
    }

    public void ReadByteAt(int index, out byte value)
    {
        value = DecodeByte(bytes[index], index);
    }

    /// <summary>
    /// Writing past the end pads the gap with encoded zeros. For example, with 2 stored bytes and
    /// index 4, zeros go at 2 and 3, then the value at 4.
    /// </summary>
    public void WriteByteAt(int index, ref byte value)
    {
        int count = bytes.Count;
        while (true)
        {
            if (count > index)
            {
                bytes[index] = EncodeByte(value, index);
                return;
            }

            if (count == index)
            {
                bytes.Add(EncodeByte(value, count));
                return;
            }

            bytes.Add(EncodeByte(0, count));
            count++;
        }
    }
}
