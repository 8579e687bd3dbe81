using System;
using System.IO;
using System.Text;

internal static class StringReaderExtensions
{

    public static string? ReadUntil(this StringReader reader, string toReadTo)
    {
        StringBuilder result = new();
        int toReadToPos = 0;
        // Reads char by char, tracking how much of the marker the latest characters match.
        while (reader.Peek() > 0)
        {
            char c = (char)reader.Read();
            result.Append(c);
            // At least start of the latest result string must be the same as the string to read to
            if (c == toReadTo[toReadToPos])
            {
                if (toReadToPos == toReadTo.Length - 1)
                {
                    // Drops the marker itself from the returned text.
                    return result.ToString()[..(result.Length - toReadTo.Length)];
                }
                toReadToPos++;
            }
            else
            {
                // A mismatch falls back to the longest shorter marker prefix that this char can still extend.
                string before = result.ToString(0, result.Length - 1);
                int k = toReadToPos - 1;
                while (k > 0 && !(toReadTo[k] == c && before.EndsWith(toReadTo[..k], StringComparison.Ordinal)))
                {
                    k--;
                }
                toReadToPos = Math.Max(k, 0);
                if (c == toReadTo[toReadToPos])
                {
                    if (toReadToPos == toReadTo.Length - 1)
                    {
                        return result.ToString()[..(result.Length - toReadTo.Length)];
                    }
                    toReadToPos++;
                }
            }
        }
        if (result.Length != 0)
        {
            return result.ToString();
        }
        // Null signals nothing was left to read.
        return null!;
    }
}
