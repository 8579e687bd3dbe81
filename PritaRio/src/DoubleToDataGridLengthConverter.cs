/*
 * Converts a double width to a pixel DataGridLength for a binding, and back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

internal sealed class DoubleToDataGridLengthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double width)
        {
            return new DataGridLength(width);
        }
        // Any input that is not a double, including null, becomes an Auto width.
        return new DataGridLength(0, DataGridLengthUnitType.Auto);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only absolute lengths convert back; star or auto lengths yield null.
        if (value is DataGridLength length && length.IsAbsolute)
        {
            return length.Value;
        }
        return null;
    }
}
