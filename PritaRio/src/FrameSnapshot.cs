/*
 * Caches values for one image file: hashes, sizes and formats, OpenCV matrices, keypoints and a
 * timestamp. Every value starts null, and each getter returns whatever its setter last stored, so
 * null means nothing has been stored yet. The snapshot computes nothing itself and does no
 * locking. Dispose releases the four UMat matrices; the byte arrays and keypoints need no release.
 */
using System;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using OpenCvSharp;

/// <summary>Cached data and processing results for one image file.</summary>
internal sealed class FrameSnapshot : IDisposable
{
    /// <summary>
    /// The only value set at construction; every other field stays null until its setter is called.
    /// </summary>
    private readonly IStorageFile _file;
    private ulong? _fileHash = null;
    private ulong? _fileSize = null;
    /// <summary>
    /// Arrays are stored and returned by reference, so changes a caller makes to a returned array
    /// show through the snapshot.
    /// </summary>
    private byte[] _pixelHash = null;
    private PixelSize? _pixelSize = null;
    private PixelFormat? _pixelFormat = null;
    private AlphaFormat? _alphaFormat = null;
    private ulong? _perceptualHash = null;
    private byte[] _colorSignature = null;
    /// <summary>
    /// A UMat setter replaces the reference without disposing the previous matrix, so a caller
    /// replacing a matrix must dispose the old one itself.
    /// </summary>
    private UMat _colorMat = null;
    private UMat _grayMat = null;
    private UMat _paletteMat = null;
    private ulong? _fourthTimestamp = null;
    private UMat _descriptorMat = null;
    private KeyPoint[] _keyPoints = null;

    public FrameSnapshot(IStorageFile file)
    {
        this._file = file;
    }

    public IStorageFile File => this._file;

    public ulong? GetFileHash()
    {
        return this._fileHash;
    }

    public void SetFileHash(ulong? value)
    {
        this._fileHash = value;
    }

    public ulong? GetFileSize()
    {
        return this._fileSize;
    }

    public void SetFileSize(ulong? value)
    {
        this._fileSize = value;
    }

    public byte[] GetPixelHash()
    {
        return this._pixelHash;
    }

    public void SetPixelHash(byte[] value)
    {
        this._pixelHash = value;
    }

    public PixelSize? GetPixelSize()
    {
        return this._pixelSize;
    }

    public void SetPixelSize(PixelSize? value)
    {
        this._pixelSize = value;
    }

    public PixelFormat? GetPixelFormat()
    {
        return this._pixelFormat;
    }

    public void SetPixelFormat(PixelFormat? value)
    {
        this._pixelFormat = value;
    }

    public AlphaFormat? GetAlphaFormat()
    {
        return this._alphaFormat;
    }

    public void SetAlphaFormat(AlphaFormat? value)
    {
        this._alphaFormat = value;
    }

    public ulong? GetPerceptualHash()
    {
        return this._perceptualHash;
    }

    public void SetPerceptualHash(ulong? value)
    {
        this._perceptualHash = value;
    }

    public byte[] GetColorSignature()
    {
        return this._colorSignature;
    }

    public void SetColorSignature(byte[] value)
    {
        this._colorSignature = value;
    }

    public UMat GetColorMat()
    {
        return this._colorMat;
    }

    public void SetColorMat(UMat value)
    {
        this._colorMat = value;
    }

    public UMat GetGrayMat()
    {
        return this._grayMat;
    }

    public void SetGrayMat(UMat value)
    {
        this._grayMat = value;
    }

    public UMat GetPaletteMat()
    {
        return this._paletteMat;
    }

    public void SetPaletteMat(UMat value)
    {
        this._paletteMat = value;
    }

    public ulong? GetFourthTimestamp()
    {
        return this._fourthTimestamp;
    }

    public void SetFourthTimestamp(ulong? value)
    {
        this._fourthTimestamp = value;
    }

    public UMat GetDescriptorMat()
    {
        return this._descriptorMat;
    }

    public void SetDescriptorMat(UMat value)
    {
        this._descriptorMat = value;
    }

    public KeyPoint[] GetKeyPoints()
    {
        return this._keyPoints;
    }

    public void SetKeyPoints(KeyPoint[] value)
    {
        this._keyPoints = value;
    }

    public void Dispose()
    {
        // Disposes each matrix that has been set and skips the null ones, but keeps the
        // references, so the getters still return the disposed matrices afterwards.
        this.GetColorMat()?.Dispose();
        this.GetGrayMat()?.Dispose();
        this.GetPaletteMat()?.Dispose();
        this.GetDescriptorMat()?.Dispose();
    }
}
