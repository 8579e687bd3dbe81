/*
 * Picks an INameProvider for the running OS, testing Windows, then macOS, then Linux, and returns
 * a new instance for the first match.
 */
using System;
using System.Runtime.InteropServices;

internal static class PlatformFactory
{
    public static INameProvider CreatePlatformService()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new MachineIdProvider();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new MacMachineIdReader();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return new LinuxFileTextReader();
        }

        // Any other OS ends here with an exception, with no fallback provider.
        throw new System.PlatformNotSupportedException(EmbeddedStrings.Lookup(-628531460));
    }
}
