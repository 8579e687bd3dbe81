/*
 * Compares a bound value with the converter parameter for Avalonia bindings, using one shared
 * instance per comparison mode. Convert handles nulls first, then tries to turn a string parameter
 * into the value's own type. Strings are then compared case-insensitively, other comparable pairs
 * through CompareTo, and anything else through Equals. Evaluate turns the sign of a comparison
 * into the answer for the mode. Only one-way bindings are supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

internal sealed class CompareConverter : IValueConverter
{
  private readonly CompareMode mode;

  private CompareConverter(CompareMode mode)
  {
    this.mode = mode;
  }

  public static readonly IValueConverter EqualConverter = new CompareConverter(CompareMode.Equal);
  public static readonly IValueConverter NotEqualConverter = new CompareConverter(CompareMode.NotEqual);
  public static readonly IValueConverter GreaterThanConverter = new CompareConverter(CompareMode.GreaterThan);
  public static readonly IValueConverter GreaterOrEqualConverter = new CompareConverter(CompareMode.GreaterOrEqual);
  public static readonly IValueConverter LessThanConverter = new CompareConverter(CompareMode.LessThan);
  public static readonly IValueConverter LessOrEqualConverter = new CompareConverter(CompareMode.LessOrEqual);

  public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
  {
    // When either side is null, Equal holds only if both are null, NotEqual holds only if exactly
    // one is null, and the ordering modes are always false.
    if (value == null || parameter == null)
    {
      bool result;
      switch (GetMode())
      {
        case CompareMode.Equal:
          result = value == null && parameter == null;
          break;
        case CompareMode.NotEqual:
          result = value != null || parameter != null;
          break;
        default:
          result = false;
          break;
      }
      return result;
    }

    // Parameters written in markup arrive as text. For example, value 5 (int) with parameter "3"
    // becomes 3, so GreaterThan gives true. If the conversion fails, the parameter stays a string.
    if (parameter is string parameterText && value is IConvertible)
    {
      try
      {
        parameter = System.Convert.ChangeType(parameterText, value.GetType(), culture);
      }
      catch
      {
      }
    }

    if (value is string valueText && parameter is string otherText)
      return Evaluate(string.Compare(valueText, otherText, StringComparison.OrdinalIgnoreCase));

    // CompareTo can throw when the parameter is a different comparable type that could not be
    // converted; such a pair counts as unequal and has no ordering.
    if (value is IComparable comparable && parameter is IComparable)
    {
      try
      {
        return Evaluate(comparable.CompareTo(parameter));
      }
      catch (ArgumentException)
      {
        return GetMode() == CompareMode.NotEqual;
      }
    }

    return value.Equals(parameter);
  }

  public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
  {
    throw new NotSupportedException();
  }

  public CompareMode GetMode() => mode;

  /// <summary>
  /// Only the sign of the comparison matters. For example, CompareTo returning -1 makes LessThan
  /// and LessOrEqual true and every other mode false.
  /// </summary>
  private bool Evaluate(int comparison)
  {
    switch (GetMode())
    {
      case CompareMode.Equal:
        return comparison == 0;
      case CompareMode.NotEqual:
        return comparison != 0;
      case CompareMode.GreaterThan:
        return comparison > 0;
      case CompareMode.GreaterOrEqual:
        return comparison >= 0;
      case CompareMode.LessThan:
        return comparison < 0;
      case CompareMode.LessOrEqual:
        return comparison <= 0;
      default:
        return false;
    }
  }
}
