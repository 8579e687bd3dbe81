/*
 * Returns true only when the current operating system is neither Windows nor macOS.
 */
using System;

internal static class PlatformChecks
{
    public static bool IsNotWindowsOrMacOS()
    {
        return !OperatingSystem.IsWindows()
               && !OperatingSystem.IsMacOS();
    }
}
