/*
 * Turns image files or streams into PNG data that Avalonia can load as a Bitmap, optionally
 * shrinking them, and converts Avalonia bitmaps back into Magick images or encoded output. Every
 * loading path funnels into the Stream overload of ConvertToStreamAsync. That overload buffers the
 * input into a byte array and passes PNG data through untouched when no size is requested.
 * Otherwise it decodes with Magick.NET, auto-orients, shrinks and re-encodes as 32-bit PNG. The
 * reverse direction saves the Bitmap into memory and lets Magick decode that copy.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

using ImageMagick;

internal static class ImageConverter2
{
    #region Image To Avalonia
    /// <summary>
    /// The file stream is disposed when this method returns, which is fine because the conversion
    /// has already copied all of its bytes.
    /// </summary>
    public static async Task<Bitmap> LoadBitmapAsync(IStorageFile file, int? size, bool useThumbnail, CancellationToken cancelToken)
    {
        using Stream stream = await file.OpenReadAsync();
        Stream loadableStream = await ConvertToStreamAsync(stream, size, useThumbnail, cancelToken);

        return new Bitmap(loadableStream);
    }

    /// <summary>
    /// The caller keeps ownership of stream; it is read to its end during the conversion but not
    /// disposed here.
    /// </summary>
    public static async Task<Bitmap> LoadBitmapAsync(Stream stream, int? size, bool useThumbnail, CancellationToken cancelToken)
    {
        Stream loadableStream = await ConvertToStreamAsync(stream, size, useThumbnail, cancelToken);

        return new Bitmap(loadableStream);
    }

    public static async Task<Stream> ConvertToStreamAsync(IStorageFile file, int? size, bool useThumbnail, CancellationToken cancelToken)
    {
        using Stream input = await file.OpenReadAsync();
        return await ConvertToStreamAsync(input, size, useThumbnail, cancelToken);
    }

    // Copy the incoming stream into memory first, so the caller's stream may be
    // advanced or disposed afterwards without affecting the result.
    public static async Task<Stream> ConvertToStreamAsync(Stream source, int? size, bool useThumbnail = false, CancellationToken cancelToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A null size means keep the original dimensions, while zero or a negative size is
        // rejected before any reading happens.
        if (size.HasValue && size.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size), nameof(size));
        }

        byte[] data;
        using (MemoryStream buffer = new())
        {
            await source.CopyToAsync(buffer, cancelToken).ConfigureAwait(false);
            data = buffer.ToArray();
        }

        // Unsized PNG input is returned as a new stream over the copied bytes without being
        // decoded, so it is never re-encoded.
        if (!size.HasValue && IsPng(data))
        {
            return new MemoryStream(data);
        }

        // Decodes with a size hint, orients, shrinks only when needed and writes PNG32, rewinding
        // to zero so the caller reads from the start.
        MemoryStream RenderToStream()
        {
            cancelToken.ThrowIfCancellationRequested();
            MagickReadSettings readSettings = new();
            if (size.HasValue)
            {
                // Ask the decoder/delegate for an approximately target-sized image.
                readSettings.Height = (uint)size.Value;
                readSettings.Width = (uint)size.Value;
            }

            using MagickImage image = new(data, readSettings);
            cancelToken.ThrowIfCancellationRequested();
            image.AutoOrient();
            cancelToken.ThrowIfCancellationRequested();

            // Images already within the bound are never enlarged; with size 200, an 800x600 image
            // becomes 200x150 because the aspect ratio is kept.
            if (size.HasValue && (image.Width > (uint)size.Value || image.Height > (uint)size.Value))
            {
                // useThumbnail chooses Magick's thumbnail path instead of the Lanczos resize
                // below.
                if (useThumbnail)
                {
                    image.Thumbnail((uint)size.Value, (uint)size.Value);
                }
                else
                {
                    MagickGeometry resizeFilter = new((uint)size.Value, (uint)size.Value)
                    {
                        IgnoreAspectRatio = false,
                    };
                    image.FilterType = FilterType.Lanczos;
                    image.Resize(resizeFilter);
                }
            }

            cancelToken.ThrowIfCancellationRequested();
            image.Settings.Compression = CompressionMethod.NoCompression;
            image.Settings.SetDefine("jpeg:sampling-factor", "4:4:4");
            image.Settings.SetDefine("png:sampling-factor", "4:4:4");
            image.Settings.SetDefine("png:bit-depth", "8");
            MemoryStream previewStream = new();
            image.Write(previewStream, MagickFormat.Png32);
            previewStream.Position = 0;
            cancelToken.ThrowIfCancellationRequested();
            return previewStream;
        }

        // On macOS and Linux the conversion runs synchronously on the calling thread, without the
        // read-size hint or the thumbnail option; on other systems RenderToStream runs on the
        // thread pool.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
        {
            cancelToken.ThrowIfCancellationRequested();
            using MagickImage image = new(data);
            cancelToken.ThrowIfCancellationRequested();
            image.AutoOrient();
            cancelToken.ThrowIfCancellationRequested();

            if (size.HasValue && (image.Width > (uint)size.Value || image.Height > (uint)size.Value))
            {
                MagickGeometry resizeFilter = new((uint)size.Value, (uint)size.Value)
                {
                    IgnoreAspectRatio = false,
                };
                image.FilterType = FilterType.Lanczos;
                image.Resize(resizeFilter);
            }

            cancelToken.ThrowIfCancellationRequested();
            image.Settings.Compression = CompressionMethod.NoCompression;
            MemoryStream previewStream = new();
            image.Write(previewStream, MagickFormat.Png32);
            previewStream.Position = 0;
            cancelToken.ThrowIfCancellationRequested();
            return previewStream;
        }

        // Passing the token to Task.Run lets cancellation stop the work before it starts, as well
        // as at the checks inside.
        return await Task.Run(RenderToStream, cancelToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the first eight bytes against the standard PNG file signature; any input shorter
    /// than that is treated as not PNG.
    /// </summary>
    private static bool IsPng(byte[] bytes)
    {
        if (bytes.Length < 8)
        {
            return false;
        }

        return bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 &&
               bytes[3] == 71 && bytes[4] == 13 && bytes[5] == 10 &&
               bytes[6] == 26 && bytes[7] == 10;
    }
    #endregion

    #region Avalonia to Magick Image
    /// <summary>
    /// The bitmap is saved into memory and rewound so Magick decodes it from the start, then
    /// re-encoded in format into target.
    /// </summary>
    public static void WriteBitmap(Bitmap source, Stream target, MagickFormat format)
    {
        using MemoryStream ms = new();
        source.Save(ms);
        ms.Position = 0;
        using MagickImage image = new(ms)
        {
            Format = format
        };

        image.Write(target);
    }

    public static void WriteBitmap(Bitmap source, string target, MagickFormat format)
    {
        using MemoryStream ms = new();
        source.Save(ms);
        ms.Position = 0;
        using MagickImage image = new(ms);

        image.Write(target, format);
    }

    /// <summary>
    /// The caller owns and must dispose the returned image; the memory stream is disposed once
    /// decoding has finished.
    /// </summary>
    public static MagickImage ToMagickImage(Bitmap source)
    {
        using MemoryStream ms = new();
        source.Save(ms);
        ms.Position = 0;
        return new(ms);
    }
    #endregion
}
