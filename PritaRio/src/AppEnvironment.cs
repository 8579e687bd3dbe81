/*
 * Reads a build metadata value from the executing assembly's AssemblyMetadataAttribute entries,
 * matching the key returned by EmbeddedStrings, and names the platform by testing Windows, then
 * macOS, then Linux.
 */
using System.Linq;
using System.Reflection;

internal static class AppEnvironment
{
    public static string? ReadBuildMetadata()
    {
        try
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == EmbeddedStrings.Lookup(-628536126))?.Value;
        }
        catch
        {
            // Any exception while reading attributes yields null, the same result as a missing
            // key.
            return null;
        }
    }

    public static string? GetPlatformName()
    {
        if (System.OperatingSystem.IsWindows())
        {
            return EmbeddedStrings.Lookup(-628528216);
        }

        if (System.OperatingSystem.IsMacOS())
        {
            return EmbeddedStrings.Lookup(-628528166);
        }

        if (System.OperatingSystem.IsLinux())
        {
            return EmbeddedStrings.Lookup(-628528178);
        }

        return null;
    }
}
