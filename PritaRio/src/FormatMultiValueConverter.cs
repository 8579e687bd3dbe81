using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

/// <summary>Formats a localized message whose key is the first value, using the remaining values as arguments.</summary>
internal sealed class FormatMultiValueConverter : IMultiValueConverter
{
    public FormatMultiValueConverter()
    {
    }

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty list or a non-string first value gives null instead of formatted text.
        if (values.Count <= 0 || values[0] is not string format)
        {
            return null;
        }

        // Null arguments become empty strings, so the formatter never receives null.
        return LocalizationManager.GetDefaultInstance().Format(format, values.Skip(1).Select(value => value?.ToString() ?? string.Empty).ToArray());
    }

    /// <exception cref="NotSupportedException">Always.</exception>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only; a two-way binding through this converter throws on write-back.
        throw new NotSupportedException();
    }
}
