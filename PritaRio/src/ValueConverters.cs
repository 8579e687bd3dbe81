/*
 * Provides five stateless converters, shared as static instances, that each turn a bound value and
 * the converter parameter into a bool. The equality and inequality converters are exact negations
 * of each other in every case. The prefix, suffix and substring converters only test two strings
 * and return false for any other input.
 */
using System;
using Avalonia.Data.Converters;

/// <summary>
/// Converters that compare a bound value with the converter parameter. Strings are compared
/// case-insensitively; other values fall back to <see cref="object.Equals(object)"/>.
/// </summary>
internal static class ValueConverters
{
    public static readonly IValueConverter EqualsConverter = new FuncValueConverter<object?, object?, bool>((value, param) =>
    {
        if (value is string s && param is string p)
            return string.Equals(s, p, StringComparison.OrdinalIgnoreCase);
        // When either side is null, the result is true only if both are null: null against null
        // gives true, and null against "x" gives false.
        if (value is null || param is null) return value is null && param is null;
        // Non-string values use their own Equals, so a boxed 5 against the string parameter "5"
        // gives false.
        return value.Equals(param);
    });

    public static readonly IValueConverter NotEqualsConverter = new FuncValueConverter<object?, object?, bool>((value, param) =>
    {
        if (value is string s && param is string p)
            return !string.Equals(s, p, StringComparison.OrdinalIgnoreCase);
        // Mirrors the null rule of EqualsConverter: null against null gives false, and null
        // against 5 gives true.
        if (value is null || param is null) return value is not null || param is not null;
        return !value.Equals(param);
    });

    public static readonly IValueConverter StartsWithConverter = new FuncValueConverter<object?, object?, bool>((value, param) =>
    {
        if (value is string s && param is string p)
            return s.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        return false;
    });

    public static readonly IValueConverter EndsWithConverter = new FuncValueConverter<object?, object?, bool>((value, param) =>
    {
        if (value is string s && param is string p)
            return s.EndsWith(p, StringComparison.OrdinalIgnoreCase);
        return false;
    });

    public static readonly IValueConverter ContainsConverter = new FuncValueConverter<object?, object?, bool>((value, param) =>
    {
        if (value is string s && param is string p)
            return s.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
        return false;
    });
}
