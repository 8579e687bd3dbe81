/*
 * Converts between bytes, integers and BitArray sequences, treating the first bit of a run as the
 * most significant. ToBitArray, AppendBits and AppendRandomBits build bits in that order,
 * ExtractLong reads a run back as a number, and ToBitString renders bits as words, binary digits
 * or hex. Every append returns a new BitArray and leaves the source unchanged. Random bits come
 * from one Random instance shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal static class BitArrayExtensions
{

    private static Random randomNumber = new Random();
    public static long ExtractLong(this BitArray source, int position, int length)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        long retVal = 0;
        var index = 0;
        // Reversing puts the last taken bit at shift 0, so the first bit is the most significant:
        // bits 1,0,1 give 5. A position past the end or a run cut short by the end just yields
        // fewer bits.
        source.Cast<bool>().Skip(position).Take(length).Reverse().ToList().ForEach(c =>
        {
            retVal |= (c ? 1L : 0L) << index;
            index++;
        });
        return retVal;
    }
    public static BitArray ToBitArray(this IEnumerable<byte> source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        List<bool> bits = new List<bool>();
        source.ToList().ForEach(x =>
        {
            for (int i = 0; i < 8; i += 1)
            {
                // Each byte is emitted high bit first: 0x80 gives true followed by seven false.
                bits.Add((x & 0x80) != 0);
                x <<= 1;
            }
        });

        return new BitArray(bits.ToArray());
    }

    public static BitArray Concat(this BitArray source, BitArray append)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (append == null) throw new ArgumentNullException(nameof(append));

        bool[] bits = new bool[source.Count + append.Count];
        append.CopyTo(bits, 0);
        source.CopyTo(bits, append.Count);
        return new BitArray(bits);
    }

    public static BitArray Append2(this BitArray source, BitArray concat)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (concat == null) throw new ArgumentNullException(nameof(concat));

        bool[] bits = new bool[source.Count + concat.Count];
        source.CopyTo(bits, 0);
        concat.CopyTo(bits, source.Count);
        return new BitArray(bits);
    }

    public static BitArray AppendBits(this BitArray source, long value, int length)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        List<bool> list = new List<bool>();
        long currValue = value;
        for (int i = 1; i <= length; i++)
        {
            // Inserting at the front while shifting right puts the low bit last: value 5 with
            // length 4 gives 0,1,0,1. Bits of value above length are dropped.
            list.Insert(0, (1L & currValue) == 1);
            currValue >>= 1;
        }

        return source.Append2(new BitArray(list.ToArray()));
    }

    public static BitArray AppendRandomBits(this BitArray source, int length)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        // Rounds up to whole bytes: length 10 draws 2 bytes (16 bits), of which only the first 10
        // are kept.
        var bytes = new byte[(int)(Math.Ceiling(length / (float)8))];
        randomNumber.NextBytes(bytes);

        List<bool> randomBits = new List<bool>();
        List<bool> endBits = new List<bool>();

        // Reversing the bytes and then prepending each byte's bits low bit first leaves randomBits
        // in byte order, with each byte high bit first.
        bytes.Reverse().ToList().ForEach(b =>
        {
            for (int i = 1; i <= 8; ++i)
            {
                randomBits.Insert(0, ((1 & b) == 1));
                b >>= 1;
            }
        });
        for (int i = 1; i <= length; ++i)
            endBits.Add(randomBits[i - 1]);


        return source.Append2(new BitArray(endBits.ToArray()));
    }

    public static string ToBitString(this BitArray input, string type)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        string retVal;
        // "bool" writes True or False with a space after each bit, including the last; "binary"
        // writes 1 and 0 with no separator.
        if (string.Equals(type, "bool", StringComparison.Ordinal))
        {
            var text = new System.Text.StringBuilder();
            foreach (bool bit in input)
                text.Append(bit.ToString()).Append(" ");
            retVal = text.ToString();
        }
        else if (string.Equals(type, "binary", StringComparison.Ordinal))
        {
            var text = new System.Text.StringBuilder();
            foreach (bool bit in input)
                text.Append(Convert.ToInt32(bit));
            retVal = text.ToString();
        }
        else if (string.Equals(type, "hex", StringComparison.Ordinal))
        {
            BitArray padded;
            // Zero bits are appended until the count is a multiple of 4, so bits 1,1 become 1100
            // and print as C.
            var filler = input.Count % 4;
            if (filler == 0)
                padded = input;
            else
                padded = input.AppendBits(0L, 4 - filler);

            var text = new System.Text.StringBuilder(padded.Length / 4);

            for (int i = 0; i < padded.Length; i += 4)
            {
                int h = (padded[i] ? 8 : 0) + (padded[i + 1] ? 4 : 0) + (padded[i + 2] ? 2 : 0) + (padded[i + 3] ? 1 : 0);
                // The "X" format writes one digit for each nibble, e.g. "A".
                text.Append(h.ToString("X"));
            }
            retVal = text.ToString();
        }
        else
            retVal = input.ToString() ?? string.Empty;
        return retVal;
    }
}
