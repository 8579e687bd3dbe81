/*
 * Two StringBuilder helpers: one inserts a separator at a fixed interval, and the other repeats or
 * cuts a string to an exact length.
 */
using System;
using System.Text;

internal static class StringExtensions
{
    /// <summary>Inserts a separator before every character whose index is a multiple of the interval.</summary>
    public static string InsertSeparatorEvery(this string value, int interval, char separator)
    {
        // Empty input, an interval of zero or less, or a string shorter than the interval comes
        // back unchanged; for example, "abcdef" with 2 and '-' becomes "ab-cd-ef".
        if (string.IsNullOrEmpty(value) || value.Length < interval || interval <= 0)
        {
            return value;
        }

        var builder = new StringBuilder();
        for (var index = 0; index < value.Length; index++)
        {
            if (index > 0 && (index % interval) == 0)
            {
                builder.Append(separator).Append(value[index]);
                continue;
            }

            builder.Append(value[index]);
        }

        return builder.ToString();
    }

    /// <summary>Repeats the string until it reaches the given length, or truncates it.</summary>
    public static string RepeatToLength(this string value, int length)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (length < 0)
        {
            throw new ArgumentOutOfRangeException("negative argument not supported");
        }

        var builder = new StringBuilder(length);
        if (length <= value.Length)
        {
            // This also covers a length of zero, which returns an empty string.
            return value.Substring(0, length);
        }
        else
        {
            builder.Append(value);
            // Doubling keeps the number of steps small: "ab" aimed at length 7 grows to "abab",
            // then stops because 8 is greater than 7.
            while ((builder.Length * 2) <= length)
            {
                builder.Append(builder);
            }

            // After doubling stops, the remainder is always shorter than the builder, so one
            // prefix copy finishes the job: "abab" plus "aba" gives "abababa".
            if (builder.Length < length)
            {
                // Append remaining characters needed.
                builder.Append(builder.ToString(0, length - builder.Length));
            }
        }

        return builder.ToString();
    }
}
