using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Svg.Skia;
using SkiaSharp;
using Selnemex.Bradelix.Serialization;
using Avalonia.Media.Imaging;
using FluentResults;
using OpenCvSharp;

internal static class ImageHelper
{

    #region --- PUBLIC METHODS ---

    /// <summary>
    /// Attempts to convert a .NET <see cref="Avalonia.Media.Imaging.Bitmap"/> instance into a <see cref="ImageBinary"/> instance, by saving the bitmap into a MemoryStream (as PNG) and converting its bytes into a base64 encoded string. If the provided <see cref="Bitmap"/> instance is <see langword="null"/>, the function will return <see langword="null"/> as well.
    /// </summary>
    /// <param name="bitmap"></param>
    /// <param name="mimeType"></param>
    /// <returns></returns>
    public static ImageBinary FromBitmap(Bitmap bitmap, string mimeType)
    {
        if (bitmap == null)
        {
            return null;
        }

        using var ms = new MemoryStream();
        // Bitmap.Save writes PNG, so the stored bytes are PNG whatever mimeType says.
        bitmap.Save(ms);

        var imageBinary = new ImageBinary();
        imageBinary.SetFirstValue(Convert.ToBase64String(ms.ToArray()));
        imageBinary.SetSecondValue(mimeType);
        return imageBinary;
    }

    /// <summary>
    /// Creates a <see cref="ImageBinary"/> from the given image bytes and specified format. The bytes are assumed to be encoded in the provided format, and if <paramref name="validate"/> is <see langword="true"/> the function will attempt to decode them back into a <see cref="Bitmap"/> to confirm validity.
    /// </summary>
    /// <param name="imageBytes"></param>
    /// <param name="mimeType"></param>
    /// <param name="compressionHint"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="validate"></param>
    /// <returns></returns>
    public static ImageBinary FromBytes(byte[] imageBytes, string mimeType, int? compressionHint, int? width, int? height, bool validate)
    {
        if (validate)
        {
            // Attempt to decode to validate the bytes. We don't keep the Bitmap instance around, we just need to make sure it can be created without exceptions.
            try
            {
                using var ms = new MemoryStream(imageBytes);
                using var bitmap = new Bitmap(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        var imageBinary = new ImageBinary();
        imageBinary.SetFirstValue(Convert.ToBase64String(imageBytes));
        imageBinary.SetSecondValue(mimeType);
        // Height goes into the channel index and width into the layer index; FindBestMatch reads
        // them back through these same slots.
        imageBinary.SetChannelIndex(height);
        imageBinary.SetLayerIndex(width);
        imageBinary.SetFrameIndex(compressionHint);
        return imageBinary;
    }

    /// <summary>
    /// If provided an <see cref="IEnumerable{ImageBinary}"/> of thumbnails, where each have different reported square dimensions (which are not null) the function will return the one that best matches the square <paramref name="size"/> of the resulting thumbnail output.
    /// </summary>
    /// <param name="binaryValues"></param>
    /// <param name="size"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public static ImageBinary? FindBestMatch(IEnumerable<ImageBinary> binaryValues, int size)
    {
        if (size <= 0)
        {
            throw new ArgumentException("Size cannot be equal to or less than zero", nameof(size));
        }

        ImageBinary? bestFit = null;
        // Scores compare pixel areas, not side lengths, so a candidate twice as wide as the target
        // (four times the area) scores 0.25, the same as one half as wide.
        float targetPixels = (float)size * size;

        foreach (var value in binaryValues)
        {
            int? othw = value.GetChannelIndex();
            int? othh = value.GetLayerIndex();
            // Only square thumbnails with both dimensions set are considered; non-square or
            // unsized entries are skipped, so an input with none of them returns null.
            if (othw != null && othh != null && othw.Value == othh.Value)
            {
                int otherWidth = othw.Value, otherHeight = othh.Value;
                // An exact size match wins at once and ends the scan, so later entries are never
                // examined.
                if (otherWidth == otherHeight && otherWidth == size && otherHeight == size)
                {
                    return value;
                }

                // The first square candidate becomes the baseline to beat; it needs no score
                // because there is nothing to compare it with yet.
                if (bestFit == null)
                {
                    bestFit = value;
                    continue;
                }

                // Both dimensions are read from the channel index; because only square entries are
                // kept as best fit, that still gives its true area.
                var bfw = bestFit.GetChannelIndex()!;
                var bfh = bestFit.GetChannelIndex()!;

                float otherPixels = (float)otherWidth * otherHeight;
                float bestFitPixels = (float)bfw.Value * bfh.Value;

                // Score is the smaller area over the larger, in (0, 1], with 1 meaning equal area.
                // For a target of 64, 32x32 gives 1024/4096 = 0.25 and 128x128 gives 4096/16384 =
                // 0.25, so a tie keeps whichever came first.
                float otherScore = Math.Min(otherPixels, targetPixels) / Math.Max(otherPixels, targetPixels);
                float bestScore = Math.Min(bestFitPixels, targetPixels) / Math.Max(bestFitPixels, targetPixels);

                // Strictly greater, so on equal scores the earlier entry is kept.
                if (otherScore > bestScore)
                {
                    bestFit = value;
                }
            }
        }
        return bestFit;
    }

    public static Bitmap ToBitmap(ImageBinary binaryValue, int? width, int? height)
    {
        if (binaryValue?.GetFirstValue() == null)
        {
            return null;
        }

        // Only the mime type decides the SVG path here; if SVG rendering fails, it falls through
        // to raster decoding, which throws for SVG data.
        if (string.Equals(binaryValue.GetSecondValue(), "image/svg+xml", StringComparison.OrdinalIgnoreCase))
        {
            using var ms = new MemoryStream(Convert.FromBase64String(binaryValue.GetFirstValue()));
#pragma warning disable IDE0059 // Value assigned to symbol is never used
            if (TryRenderSvg(ms, out Bitmap bitmap, width, height))
            {
                return bitmap;
            }

        }
#pragma warning restore IDE0059 // Value assigned to symbol is never used

        using var ms2 = new MemoryStream(Convert.FromBase64String(binaryValue.GetFirstValue()));
        // Unlike TryToBitmap, decode failures and malformed base64 propagate to the caller as
        // exceptions.
        return new Bitmap(ms2);
    }

    

    /// <summary>
    /// Creates a <see cref="ImageBinary"/> from the given image stream, tags it with the specified mime-type, and optionally validates that the bytes can be decoded into a <see cref="Bitmap"/>.
    /// </summary>
    /// <param name="imageStream"></param>
    /// <param name="mimeType"></param>
    /// <param name="compressionHint"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="validate"></param>
    /// <returns></returns>
    public static ImageBinary FromStream(Stream imageStream, string mimeType, int? compressionHint, int? width, int? height, bool validate)
    {
        using var ms1 = new MemoryStream();
        imageStream.CopyTo(ms1);

        // The bytes are taken before validation reads the stream, so the encoded value always
        // holds the full copied input.
        var imageBytes = ms1.ToArray();

        // The copy leaves the position at the end; without rewinding, the validating Bitmap would
        // read nothing and reject valid images.
        ms1.Seek(0, SeekOrigin.Begin);

        if (validate)
        {
            // Attempt to decode to validate the bytes. We don't keep the Bitmap instance around, we just need to make sure it can be created without exceptions.
            try
            {
                using var bitmap = new Bitmap(ms1);
            }
            catch (Exception)
            {
                return null;
            }
        }

        var imageBinary = new ImageBinary();
        imageBinary.SetFirstValue(Convert.ToBase64String(imageBytes));
        imageBinary.SetSecondValue(mimeType);
        imageBinary.SetChannelIndex(height);
        imageBinary.SetLayerIndex(width);
        imageBinary.SetFrameIndex(compressionHint);
        return imageBinary;
    }

    /// <summary>
    /// Attempts to convert a <see cref="ImageBinary"/> into a .NET <see cref="Avalonia.Media.Imaging.Bitmap"/> instance, by reading the base64 encoded value and then feeding those bytes into a MemoryStream, and thus into a <see cref="Avalonia.Media.Imaging.Bitmap"/>.
    /// The result is returned to the caller, for whichever purposes they have. The function returns <paramref name="result"/> as <see langword="true"/> if the conversion was succesful, or <see langword="false"/> otherwise.
    /// </summary>
    /// <param name="binaryValue"></param>
    /// <param name="result"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <returns></returns>
    public static bool TryToBitmap(ImageBinary binaryValue, out Bitmap result, int? width, int? height)
    {
        result = null;

        if (binaryValue?.GetFirstValue() == null)
        {
            return false;
        }

        // The second test checks the base64 text itself for an SVG tag, so it only matches values
        // stored without encoding; Convert.FromBase64String then throws and the call returns false.
        if (string.Equals(binaryValue.GetSecondValue(), "image/svg+xml", StringComparison.OrdinalIgnoreCase) || binaryValue.GetFirstValue().StartsWith("<svg ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(binaryValue.GetFirstValue()));
                if (TryRenderSvg(ms, out Bitmap bitmap, width, height))
                {
                    result = bitmap;
                    return true;
                }
            }
            catch (FormatException)
            { }
        }

        // Fallback
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(binaryValue.GetFirstValue()));
            result = new Bitmap(ms);
            return true;
        }
        catch
        { }

        return false;
    }

    /// <summary>
    /// Attempts to render an SVG held in a .NET <see cref="Stream"/> into a <see cref="Bitmap"/> instance, using the given size or else the size of the SVG picture.
    /// The result is returned to the caller, for whichever purposes they have. The function returns <see langword="true"/> if the conversion was succesful, or <see langword="false"/> otherwise.
    /// </summary>
    /// <param name="imageStream"></param>
    /// <param name="result"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <returns></returns>
    public static bool TryRenderSvg(Stream imageStream, out Bitmap result, int? width, int? height)
    {
        result = null;

        try
        {
            var skSvg = new SKSvg();
            skSvg.Load(imageStream);
            if (skSvg.Picture == null)
            {
                return false;
            }

            // A missing width or height falls back to the picture's bounds, truncated to whole
            // pixels.
            int w = width ?? (int)skSvg.Picture.CullRect.Standardized.Width;
            int h = height ?? (int)skSvg.Picture.CullRect.Standardized.Height;

            var bitmap = new SKBitmap(w, h, false);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            // Scales the picture's bounds onto the target size; with a 100x50 SVG and a 200x200
            // target, x scales by 2 and y by 4, so aspect ratio is not kept.
            canvas.Scale(w / skSvg.Picture.CullRect.Width, h / skSvg.Picture.CullRect.Height);
            canvas.DrawPicture(skSvg.Picture);

            // PNG keeps the transparent background cleared above; the quality argument has no
            // effect on PNG.
            using var ms = bitmap.Encode(SKEncodedImageFormat.Png, 100).AsStream();
            result = new Bitmap(ms);
            return true;
        }
        catch (Exception)
        { }
        return false;
    }

    #endregion
}
