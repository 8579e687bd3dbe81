/*
 * Multi-binding converter that returns true only when each bound value compares equal to the first
 * by ObjectComparison.Compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

internal sealed class AllEqualMultiValueConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any parameter other than a ToggleHolder leaves the flag true, which skips the null check
        // below.
        var sequence = (parameter as ToggleHolder)?.GetFlag() ?? true;
        // Zero or one value counts as all equal.
        if (values.Count < 2)
            return true;
        for (int i = 1; i < values.Count; i++)
        {
            if (!sequence && (values[0] == null || values[1] == null))
                return false;
            if (ObjectComparison.Compare(values[0], values[i]) != 0) return false;
        }
        return true;
    }
}
