/*
 * Loads an image stored as an embedded resource, decodes it with OpenCV and returns it as an
 * 8-bit, 4-channel UMat. The default image is decoded on first request, and every caller of
 * GetImage gets that same UMat instance. LoadImage copies the resource into memory, decodes it,
 * copies the result into a UMat and converts grayscale or 3-channel data to BGRA.
 */
using OpenCvSharp;

internal static class CachedImageLoader {
    /// <summary>
    /// Thread-safe Lazy, so LoadDefaultImage runs once even when several threads ask at the same
    /// time; an exception from it is cached and rethrown on later calls.
    /// </summary>
    private static readonly System.Lazy<UMat> _image = new System.Lazy<UMat>(LoadDefaultImage, true);

    public static UMat GetImage() => _image.Value;

    private static UMat LoadDefaultImage() => LoadImage(EmbeddedStrings.Lookup(-628528729), EmbeddedStrings.Lookup(-628535742));

    public static UMat LoadImage(string assemblyName, string resourceName) {
        using var ms = new System.IO.MemoryStream();
        using System.IO.Stream? stream = ResourceLoader.GetInstance().GetEmbeddedResourceStream(assemblyName, resourceName, true, null);
        // A resource that cannot be found fails here, before any decoding is attempted.
        if (stream == null) throw new InvalidOperationException();
        stream.CopyTo(ms);
        byte[] data = ms.ToArray();
        using var mat = Cv2.ImDecode(data, ImreadModes.Unchanged);
        if (mat.Empty()) throw new InvalidOperationException(EmbeddedStrings.Lookup(-628535682) + resourceName);
        var result = new UMat(UMatUsageFlags.None);
        mat.CopyTo(result);
        // Only the channel count picks the conversion: 1 maps to GRAY2BGRA and 3 to BGR2BGRA. Any
        // other count throws, including 4-channel data that is not 8-bit.
        if (result.Type() != MatType.CV_8UC4) {
            var converted = new UMat();
            var typeCode = result.Channels();
            ColorConversionCodes code = typeCode switch {
                1 => ColorConversionCodes.GRAY2BGRA,
                3 => ColorConversionCodes.BGR2BGRA,
                _ => throw new System.NotSupportedException($"{EmbeddedStrings.Lookup(-628536280)}{result.Channels()}"),
            };
            Cv2.CvtColor(result, converted, code);
            // The unconverted UMat is disposed once its data has been converted, and the converted
            // one replaces it as the result.
            result.Dispose();
            result = converted;
        }
        if (result.Empty()) throw new InvalidOperationException(EmbeddedStrings.Lookup(-628535682) + resourceName);
        return result;
    }
}
