/*
 * Turns a Color, or the color of a SolidColorBrush, into hex text for Avalonia bindings. Without a
 * text parameter it gives lowercase #RRGGBBAA, with alpha last.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

internal sealed class ColorToHexConverter : IValueConverter
{
    public static readonly ColorToHexConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        Color? color = null;

        // Accept both Color and SolidColorBrush
        if (value is SolidColorBrush brush)
        {
            color = brush.Color;
        }
        else if (value is Color c)
        {
            color = c;
        }

        if (!color.HasValue)
            return null!;

        var col = color.Value;

        // Default path. For R=255, G=0, B=128, A=255 this gives "#ff0080ff".
        if (parameter is not string format || string.IsNullOrWhiteSpace(format))
            return $"#{col.R:x2}{col.G:x2}{col.B:x2}{col.A:x2}";

        // Placeholders match case-sensitively. Uppercase ones ({R}) insert lowercase hex and
        // lowercase ones ({r}) insert uppercase hex, so "{r}{g}{b}" gives "FF0080" for the color
        // above.
        return format
            .Replace("{R}", col.R.ToString("x2"))
            .Replace("{G}", col.G.ToString("x2"))
            .Replace("{B}", col.B.ToString("x2"))
            .Replace("{A}", col.A.ToString("x2"))
            .Replace("{r}", col.R.ToString("X2"))
            .Replace("{g}", col.G.ToString("X2"))
            .Replace("{b}", col.B.ToString("X2"))
            .Replace("{a}", col.A.ToString("X2"));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
