using System.Text.RegularExpressions;

/// <summary>
/// Provides static helper methods for pattern matching and wildcard operations on strings.
/// </summary>
internal static class RegexHelper
{
    /// <summary>
    /// Determines whether a specified string matches a given pattern that may include wildcards, using the specified case sensitivity option.
    /// </summary>
    /// <param name="str">The string to test against the pattern. Cannot be null.</param>
    /// <param name="pattern">The pattern to match, which may include wildcard characters such as '*' and '?'. Cannot be null.</param>
    /// <param name="caseSensitive">Indicates whether the match should be case sensitive. Specify <c>true</c> to enforce case sensitivity; otherwise, <c>false</c>.</param>
    /// <returns>true if the string matches the pattern according to the specified rules; otherwise, false.</returns>
    public static bool IsWholeWordMatch(string str, string pattern, bool caseSensitive)
    {
        // Escaping first makes every other character literal; the escaped forms of * and ? are
        // then turned back into wildcards.
        pattern = Regex.Escape(pattern);
        // * becomes .*, which matches any run of characters including none, and ? becomes ., which
        // matches exactly one character.
        pattern = pattern.Replace(@"\*", ".*").Replace(@"\?", ".");
        // The anchors require the whole string to match, so "a*" matches "abc" but not "xabc".
        pattern = @"^" + pattern + @"$";
        return Regex.IsMatch(str, pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Determines whether a specified string matches a given wildcard pattern, using the provided regular expression options.
    /// </summary>
    /// <remarks>Wildcard characters '*' (matches any sequence of characters) and '?' (matches any single character) are supported in the pattern. The method uses .NET regular expressions to perform the match, so pattern complexity may impact performance for very long strings or complex patterns.</remarks>
    /// <param name="str">The string to test against the pattern. Cannot be null.</param>
    /// <param name="pattern">The wildcard pattern to match. Supports '*' and '?' as wildcards. Cannot be null.</param>
    /// <param name="regexOptions">The regular expression options to use when performing the match.</param>
    /// <returns>true if the string matches the pattern using the specified options; otherwise, false.</returns>
    public static bool IsWholeWordMatch(string str, string pattern, RegexOptions regexOptions)
    {
        pattern = Regex.Escape(pattern);
        pattern = pattern.Replace(@"\*", ".*").Replace(@"\?", ".");
        pattern = @"^" + pattern + @"$";
        return Regex.IsMatch(str, pattern, regexOptions);
    }

    /// <summary>
    /// Converts a wildcard pattern to an equivalent regular expression.
    /// </summary>
    /// <param name="wildcard">The wildcard pattern to convert. Wildcards '*' and '?' are supported.</param>
    /// <returns>A string containing the equivalent regular expression that matches the same set of strings as the wildcard pattern.</returns>
    public static string EscapeLiteral(string wildcard)
    {
        // Unlike the methods above, this adds no ^ and $ anchors, so the result matches anywhere
        // inside a string unless the caller adds them.
        return Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".");
    }
}
