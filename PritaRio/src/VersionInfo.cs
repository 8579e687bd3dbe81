using System;
using System.Reflection;

/// <summary>
/// Provides the application's version.
/// </summary>
internal static partial class VersionInfo
{
    /// <summary>
    /// Gets the version of the executing assembly as a string.
    /// </summary>
    /// <param name="detailed">Whether the detailed form is wanted.</param>
    /// <returns>The version string, or <c>null</c> when it cannot be determined.</returns>
    public static string GetVersionString(bool detailed)
    {
        try
        {
            // Any of these steps may yield null; a null version, or an exception, makes the method
            // return null instead of throwing.
            Version version = Assembly.GetExecutingAssembly()?.GetName()?.Version;
            if (version == null)
            {
                return null;
            }

            return FormatVersion(version, detailed);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Formats a version: all four parts when detailed, otherwise major.minor.build.
    /// </summary>
    private static string FormatVersion(Version version, bool detailed)
    {
        return detailed ? version.ToString() : version.ToString(3);
    }
}
