using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Provides helper methods for working with secure strings.
/// </summary>
internal static class SecureStringHelper
{
	/// <summary>
	/// Converts a string to a secure string.
	/// </summary>
	/// <param name="plain">The string to convert to a secure string.</param>
	/// <returns>A secure string representation of the input string.</returns>
	internal static SecureString ToSecureString(string plain)
	{
		var secure = new SecureString();
		// Throws on null input.
		foreach (var c in plain.ToCharArray())
			secure.AppendChar(c);
		return secure;
	}

	/// <summary>
	/// Converts a secure string to a plain string.
	/// </summary>
	/// <param name="secure">The secure string to convert.</param>
	/// <returns>The plain string representation of the secure string.</returns>
	internal static string ToPlainString(SecureString secure)
	{
		// An empty secure string returns early without any unmanaged allocation.
		if (secure.Length == 0)
			return string.Empty;

		// Stays zero if the copy throws, so finally frees only a buffer that was allocated.
		var bstr = IntPtr.Zero;
		try
		{
			bstr = System.Runtime.InteropServices.Marshal
				.SecureStringToGlobalAllocUnicode(secure);
			return System.Runtime.InteropServices.Marshal.PtrToStringUni(bstr);
		}
		finally
		{
			// Zeroes the unmanaged copy before freeing it so the text does not linger in native
			// memory.
			if (bstr != IntPtr.Zero)
				System.Runtime.InteropServices.Marshal
					.ZeroFreeGlobalAllocUnicode(bstr);
		}
	}
}
