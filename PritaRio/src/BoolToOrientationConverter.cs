/*
 * Converts a bool to an Avalonia layout orientation and back. True gives horizontal; false or any
 * non-bool value gives vertical. Only horizontal converts back to true.
 */
using Avalonia.Layout;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

internal sealed class BoolToOrientationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool h)
        {
            return h ? Orientation.Horizontal : Orientation.Vertical;
        }
        return Orientation.Vertical;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Orientation orientation)
        {
            return orientation == Orientation.Horizontal;
        }
        return false;
    }
}
