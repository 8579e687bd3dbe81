/*
 * Maps a DialogIconKind to a fixed brush for Avalonia bindings. Errors get orange-red, unexpected
 * errors and failures get cadet blue, success gets dark sea green and warnings get goldenrod.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

internal sealed class StatusBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DialogIconKind state)
        {
            return state switch
            {
                DialogIconKind.Error => Brushes.OrangeRed,
                DialogIconKind.UnexpectedError => Brushes.CadetBlue,
                DialogIconKind.Failed => Brushes.CadetBlue,
                DialogIconKind.Success => Brushes.DarkSeaGreen,
                DialogIconKind.Warning => Brushes.Goldenrod,
                _ => null
            };
        }
        // Null values and values that are not a DialogIconKind yield null, as do unlisted kinds.
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
