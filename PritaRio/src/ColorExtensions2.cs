/*
 * Linearly interpolates each ARGB channel between two colors by a fraction.
 */
using Avalonia.Media;
using System;

internal static class ColorExtensions2
{
    public static Color Blend(this Color start, Color end, double fraction)
    {
        // Clamping keeps every channel within byte range. The cast truncates: for example,
        // fraction 0.5 between R 0 and R 255 gives 127.5, which is stored as 127.
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        var inverse = 1.0 - fraction;

        return new Color(
            (byte)(start.A * inverse + end.A * fraction),
            (byte)(start.R * inverse + end.R * fraction),
            (byte)(start.G * inverse + end.G * fraction),
            (byte)(start.B * inverse + end.B * fraction)
        );
    }
}
