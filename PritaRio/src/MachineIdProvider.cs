/*
 * Reads a string value from a subkey of the Windows LocalMachine registry hive and returns it as
 * the name.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;

/// <summary>
/// Provides a name read from the Windows registry.
/// </summary>
sealed class MachineIdProvider : INameProvider
{
    [SupportedOSPlatform("windows")]
    public string GetName()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(EmbeddedStrings.Lookup(-628531671));
        var value = key?.GetValue(EmbeddedStrings.Lookup(-628531597))?.ToString();
        // A missing subkey, a missing value and blank text all end in this exception, so callers
        // never get an empty name.
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(EmbeddedStrings.Lookup(-628531615));
        return value;
    }
}
