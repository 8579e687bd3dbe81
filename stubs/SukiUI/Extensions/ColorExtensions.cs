// Stand-in for the SukiUI package (not served by any registry here), written from the project's calls.
using Avalonia.Media;

namespace SukiUI.Extensions;

public static class ColorExtensions
{
    /// <summary>
    /// Returns the colour with its alpha channel replaced; <paramref name="alpha"/> runs from 0
    /// (transparent) to 1 (opaque) and is clamped to that range.
    /// </summary>
    public static Color WithAlpha(this Color color, double alpha)
    {
        if (double.IsNaN(alpha)) alpha = 0;
        var a = (byte)Math.Round(Math.Clamp(alpha, 0d, 1d) * 255d);
        return Color.FromArgb(a, color.R, color.G, color.B);
    }
}
