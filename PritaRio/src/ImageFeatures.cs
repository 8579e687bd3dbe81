/*
 * Bundles a source image with data derived from it: descriptors, mask, cache key, thumbnail and
 * keypoints. Each of these is kept through a getter and setter pair. Disposing it releases the
 * OpenCV matrices it holds.
 */
using OpenCvSharp;

internal sealed class ImageFeatures
    : IDisposable
{
    public required Mat SourceImage { get; init; }
    private Mat? _descriptors;
    private Mat? _mask;
    private ulong? _cacheKey;
    private Mat? _thumbnail;
    private KeyPoint[]? _keyPoints;

    public Mat? GetDescriptors() => _descriptors;
    public void SetDescriptors(Mat? value) => _descriptors = value;

    public Mat? GetMask() => _mask;
    public void SetMask(Mat? value) => _mask = value;

    public ulong? GetCacheKey() => _cacheKey;
    public void SetCacheKey(ulong? value) => _cacheKey = value;

    public Mat? GetThumbnail() => _thumbnail;
    public void SetThumbnail(Mat? value) => _thumbnail = value;

    public KeyPoint[]? GetKeyPoints() => _keyPoints;
    public void SetKeyPoints(KeyPoint[]? value) => _keyPoints = value;

    /// <summary>
    /// Disposes whatever matrices are set at this moment. The setters never dispose the value they
    /// replace.
    /// </summary>
    public void Dispose()
    {
        SourceImage.Dispose();
        GetDescriptors()?.Dispose();
        GetMask()?.Dispose();
        GetThumbnail()?.Dispose();
    }
}
