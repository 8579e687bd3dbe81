/*
 * Produces a machine identifier on macOS. It first reads the IOKit platform device's serial-number
 * property and, if that yields nothing, the text of /etc/IOPlatformUUID. GetName calls the two
 * readers in that order and throws when both come back empty; each reader turns its own failures
 * into null instead of throwing. The native calls load the IOKit and CoreFoundation frameworks by
 * absolute path, so they can only resolve on macOS.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class MacMachineIdReader : INameProvider
{
    // IOKit functions for getting macOS serial number
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching")]
    private static extern IntPtr IOServiceMatching(string serviceName);

    /// <summary>
    /// Returns the first registered service matching the dictionary, or zero if there is none. This
    /// call consumes the matching dictionary, so the dictionary is not released separately.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingService")]
    private static extern IntPtr IOServiceGetMatchingService(uint masterPort, IntPtr matching);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease")]
    private static extern int IOObjectRelease(IntPtr obj);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
    private static extern IntPtr IORegistryEntryCreateCFProperty(IntPtr entry, IntPtr key, IntPtr allocator, uint options);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCString")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cStr, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetCStringPtr")]
    private static extern IntPtr CFStringGetCStringPtr(IntPtr theString, uint encoding);

    public MacMachineIdReader()
    {
    }

    /// <summary>
    /// Gets the macOS serial number using IOPlatformExpertDevice.
    /// </summary>
    /// <returns>The serial number string.</returns>
    /// <exception cref="InvalidOperationException">Thrown if unable to retrieve serial number.</exception>
    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    public string GetName()
    {
        // Checked at run time as well, because the attribute only drives analyzer warnings and
        // does not stop calls on other systems.
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException();

        string identifier;
        
        // Read from IOPlatformExpertDevice.SerialNumber
        identifier = ReadSerialFromIOKit();
        if (!string.IsNullOrWhiteSpace(identifier))
            return identifier;

        // Fallback: Try /etc/IOPlatformUUID
        identifier = ReadPlatformUuidFromFile();
        if (!string.IsNullOrWhiteSpace(identifier))
            return identifier;

        throw new InvalidOperationException("Unable to retrieve macOS serial number.");
    }

    /// <summary>
    /// Reads serial number from IOKit.
    /// </summary>
    private string? ReadSerialFromIOKit()
    {
        const uint kIOMasterPortDefault = 0;
        const string kIOPlatformExpertDeviceName = "IOPlatformExpertDevice";
        const string kIOPlatformSerialNumberKey = "IOPlatformSerialNumber";

        IntPtr matchingDict = IOServiceMatching(kIOPlatformExpertDeviceName);

        IntPtr service = IOServiceGetMatchingService(kIOMasterPortDefault, matchingDict);
        // When no platform device is found, the method returns null and GetName falls back to the
        // file.
        if (service == IntPtr.Zero)
            return null;

        try
        {
            // Encoding 0 (MacRoman) is used to build the key string; the key name is plain ASCII.
            IntPtr keyRef = CFStringCreateWithCString(IntPtr.Zero, kIOPlatformSerialNumberKey, 0);
            IntPtr serialRef = IORegistryEntryCreateCFProperty(service, keyRef, IntPtr.Zero, 0);

            // A missing serial property yields null; otherwise the CoreFoundation string is
            // converted below.
            if (serialRef == IntPtr.Zero)
                return null;

            return CFStringToManagedString(serialRef);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The service handle is released on every path out of the try block, including the
            // early null return.
            IOObjectRelease(service);
        }
    }

    /// <summary>
    /// Reads platform UUID from /etc/IOPlatformUUID file as fallback.
    /// </summary>
    private string? ReadPlatformUuidFromFile()
    {
        try
        {
            const string uuidPath = "/etc/IOPlatformUUID";
            if (System.IO.File.Exists(uuidPath))
            {
                // Trim removes surrounding whitespace such as a trailing newline. A file
                // containing only whitespace counts as missing and yields null.
                string uuid = System.IO.File.ReadAllText(uuidPath).Trim();
                if (!string.IsNullOrWhiteSpace(uuid))
                    return uuid;
            }
        }
        catch
        {
            // Ignore file read errors
        }

        return null;
    }

    /// <summary>
    /// Converts CFString reference to managed C# string.
    /// </summary>
    private static string? CFStringToManagedString(IntPtr cfStringRef)
    {
        const uint kCFStringEncodingMacRoman = 0;

        // Gives a direct pointer only when the string's internal storage allows it, and zero
        // otherwise. In that case this method returns null, and GetName moves on to the file.
        IntPtr cStrPtr = CFStringGetCStringPtr(cfStringRef, kCFStringEncodingMacRoman);
        if (cStrPtr == IntPtr.Zero)
            return null;

        // PtrToStringAnsi copies bytes up to the terminating zero into a managed string.
        return Marshal.PtrToStringAnsi(cStrPtr);
    }
}
