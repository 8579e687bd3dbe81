/*
 * Binding converter that returns a boxed bool telling whether the first two values are equal by
 * object.Equals.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

internal sealed class EqualityMultiValueConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var v1 = values[0];
        var v2 = values[1];

        // Values after the second are ignored.
        return Equals(v1, v2);
    }
}
