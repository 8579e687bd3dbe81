/*
 * Binds four Windows CNG functions from ncrypt.dll and wraps provider and key handles in
 * SafeHandle types that free them through NCryptFreeObject. The calls chain by handle:
 * NCryptOpenStorageProvider yields the provider handle that NCryptImportKey needs, and the key
 * handle it produces feeds NCryptEncrypt. Each call returns a uint status that ThrowIfFailed turns
 * into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

internal static class NCryptNative
{
  [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
  public static extern uint NCryptFreeObject(nint hObject);

  [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
  public static extern uint NCryptEncrypt(SafeKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] input, int inputSize, nint paddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] output, int outputSize, out int resultSize, int flags);

  [DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
  public static extern uint NCryptImportKey(SafeProviderHandle hProvider, nint hImportKey, string blobType, nint parameterList, out SafeKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int dataSize, uint flags);

  [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
  public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle hProvider, string providerName, uint flags);

  public static void ThrowIfFailed(uint status)
  {
    // Zero means success; any other status throws, with the decimal code as the message text.
    if (status != 0u)
    {
      uint code = status;
      throw new InvalidOperationException(code.ToString());
    }
  }

  [SecurityCritical]
  public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    public SafeProviderHandle() : base(true)
    {
    }

    /// <summary>
    /// The base class rejects both zero and -1, but here only zero counts as invalid.
    /// </summary>
    public override bool IsInvalid
    {
      get
      {
        return handle == IntPtr.Zero;
      }
    }

    /// <summary>
    /// Returns true only when NCryptFreeObject reports zero, which tells the runtime the release
    /// succeeded.
    /// </summary>
    protected override bool ReleaseHandle()
    {
      return NCryptFreeObject(handle) == 0u;
    }
  }

  [SecurityCritical]
  public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    public SafeKeyHandle() : base(true)
    {
    }

    public override bool IsInvalid
    {
      get
      {
        return handle == IntPtr.Zero;
      }
    }

    protected override bool ReleaseHandle()
    {
      return NCryptFreeObject(handle) == 0u;
    }
  }

  public struct KeyBlobHeader
  {
    public uint Version;
    public int Flags;
    public int KeyType;
    public int Reserved;
    public int Magic;
    public int Count;
  }
}
