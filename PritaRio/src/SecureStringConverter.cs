using System;
using System.Runtime.InteropServices;
using System.Security;

internal static class SecureStringConverter
{
	public static SecureString ToSecureString(string value)
	{
		var secureString = new SecureString();

		foreach (var c in value.ToCharArray())
			secureString.AppendChar(c);

		return secureString;
	}

	public static string ToPlainString(SecureString ss)
	{
		// An empty SecureString returns at once without allocating unmanaged memory.
		if (ss.Length == 0)
			return string.Empty;

		// The pointer starts at zero so the finally block frees memory only if allocation
		// succeeded.
		var unsecureStringPointer = IntPtr.Zero;
		try
		{
			// Allocate an unmanaged place where our object will be copied
			unsecureStringPointer = Marshal.SecureStringToGlobalAllocUnicode(ss);
			// Do the copy
			return Marshal.PtrToStringUni(unsecureStringPointer)!;
		}
		finally
		{
			// Free any unmanaged pointer
			if (unsecureStringPointer != IntPtr.Zero)
				Marshal.ZeroFreeGlobalAllocUnicode(unsecureStringPointer);
		}
	}
}
