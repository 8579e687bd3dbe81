/*
 * Maps a fixed set of ImageMagick formats to file extensions. It uses that map to check
 * extensions, to look up a format from a file name, to build save-dialog filters, to save a bitmap
 * through a picker and to write a morphing GIF. The map is built once into FormatInfos when the
 * class initializes. It keeps only formats that the loaded Magick.NET build also lists as
 * supported, and stores read and write support as two flags on each TagFilter.
 * IsSupportedExtension, FormatFromFileName and BuildFilePickerTypes all read FormatInfos, and
 * SaveBitmapWithPickerAsync combines the filter list with the name lookup to choose the output
 * format.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ImageMagick;
using System.Collections.Immutable;

/// <summary>
/// Provides image format helpers.
/// </summary>
internal static class ImageFormats
{
    /// <summary>
    /// Formats missing from this table are never offered, even when Magick.NET can handle them. The
    /// literal entries carry a leading dot, matching what Path.GetExtension returns, so the lookups
    /// can compare them directly.
    /// </summary>
    private static readonly Dictionary<MagickFormat, string[]> cKnownFileExtensions =
    new()
    {
        [MagickFormat.Bmp] = [".bmp"],
        [MagickFormat.Gif] = [".gif"],
        [MagickFormat.Jpg] = [".jpeg", ".jpg"],
        [MagickFormat.Png] = [".png"],
        [MagickFormat.Tiff] = [".tif", ".tiff"],
        [MagickFormat.WebP] = [".webp"],
        [MagickFormat.Heic] = [EmbeddedStrings.Lookup(-628536052)],
        [MagickFormat.Avif] = [EmbeddedStrings.Lookup(-628536016)],
        [MagickFormat.Psd] = [EmbeddedStrings.Lookup(-628536028)],
        [MagickFormat.Pdf] = [EmbeddedStrings.Lookup(-628536021)],
        [MagickFormat.Svg] = [EmbeddedStrings.Lookup(-628535970)]
    };

    /// <summary>
    /// Filled once during static initialization. A format appears only if it is in
    /// cKnownFileExtensions and also in MagickNET.SupportedFormats, so the resulting set depends on
    /// the native library that is loaded.
    /// </summary>
    public static readonly IDictionary<MagickFormat, TagFilter> FormatInfos =
        BuildFormatInfos();

    /// <summary>
    /// Returns true when the path's extension equals any listed extension of any format, ignoring
    /// case. For example, "photo.JPG" gives ".JPG", which matches ".jpg". A path without an
    /// extension finds no match, and any exception is swallowed and also gives false.
    /// </summary>
    public static bool IsSupportedExtension(string pPath)
    {
        try
        {
            var extension = Path.GetExtension(pPath);

            foreach ((var format, var fileFormat) in FormatInfos)
            {
                foreach (var fileExtension in fileFormat.GetItems())
                {
                    if (string.Equals(fileExtension, extension,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Read support is stored in the IsExact flag and write support in the IsNegated flag.
    /// BuildFilePickerTypes reads these two flags back to choose formats. Distinct drops an
    /// extension repeated within one format.
    /// </summary>
    public static Dictionary<MagickFormat, TagFilter> BuildFormatInfos()
    {
        var fileFormats = new Dictionary<MagickFormat, TagFilter>();

        foreach (var magickFormatInfo in MagickNET.SupportedFormats)
        {
            if (cKnownFileExtensions.ContainsKey(magickFormatInfo.Format))
            {
                var fileFormat = new TagFilter()
                {
                    Name = magickFormatInfo.Format.ToString().ToUpperInvariant()
                };
                fileFormat.SetIsExact(magickFormatInfo.SupportsReading);
                fileFormat.SetIsNegated(magickFormatInfo.SupportsWriting);
                fileFormat.SetItems(cKnownFileExtensions[magickFormatInfo.Format].Distinct().ToList());

                fileFormats[magickFormatInfo.Format] = fileFormat;
            }
        }

        return fileFormats;
    }

    /// <summary>
    /// Returns null for a null, blank or extensionless name. Otherwise it returns the first format
    /// whose extensions contain the file's extension. For example, "scan.TIFF" becomes ".tiff" and
    /// returns MagickFormat.Tiff. If two formats share an extension, dictionary enumeration order
    /// decides which one is returned.
    /// </summary>
    public static MagickFormat? FormatFromFileName(string? pPath)
    {
        if (string.IsNullOrWhiteSpace(pPath))
        {
            return default(MagickFormat?);
        }

        var extension = Path.GetExtension(pPath).ToLowerInvariant();
        if (string.IsNullOrEmpty(extension))
        {
            return default(MagickFormat?);
        }

        foreach ((var format, var fileFormat) in FormatInfos)
        {
            if (fileFormat.GetItems().Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                return format;
            }
        }

        return default(MagickFormat?);
    }

    /// <summary>
    /// Lets the user choose a destination and writes the bitmap there in the format implied by the
    /// chosen file name, then logs a success notice. A failure while picking, opening or writing is
    /// shown in a dialog instead of being thrown.
    /// </summary>
    public static async Task SaveBitmapWithPickerAsync(Bitmap pImage)
    {
        // These resolutions sit outside the try block, so a missing registration escapes to the
        // caller instead of reaching the error dialog.
        var dialogService = DryIoc.Resolver.Resolve<IDialogService>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.Throw);
        var filePicker = DryIoc.Resolver.Resolve<IFilePicker>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.Throw);
        var logWriter = DryIoc.Resolver.Resolve<ILogWriter>(ShellApplication.GetContainer(), DryIoc.IfUnresolved.Throw);
        if (dialogService == null || filePicker == null || logWriter == null)
        {
            return;
        }

        try
        {
            // Requests the combined group, one entry per format and the all-files entry. Passing
            // true as the first flag selects formats by IsNegated, which holds write support.
            var fileTypes = BuildFilePickerTypes(true, true, true)
                .AsReadOnly();

            var file = await filePicker.SaveFileAsync(null,
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527985)),
                null, fileTypes, true);
            // A cancelled picker yields no IStorageFile, so the method ends without writing or
            // logging.
            if (file is not IStorageFile storageFile)
            {
                return;
            }

            using (var stream = await storageFile.OpenWriteAsync())
            {
                // The format comes from the name the user entered. An extension missing from
                // FormatInfos throws here, and the catch below shows the message in a dialog.
                var format = FormatFromFileName(storageFile.Name) ??
                    throw new Exception();

                ImageConverter2.WriteBitmap(pImage, stream,
                    format);
            }

            logWriter.WriteLog(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527910)),
                null, true, default(TimeSpan?), NotificationKind.Information, null);
        }
        catch (Exception x)
        {
            await dialogService.ChooseAsync(
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528856)),
                LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628527898)),
                x.Message, DialogIcon.None, DialogButton.Ok, false);
        }
    }

    /// <summary>
    /// Export as animation GIF file
    /// </summary>
    public static void WriteMorphAnimation(Bitmap pBitmap1, Bitmap pBitmap2,
        Stream pStream, uint pMorphFrames, uint pAnimationDelay, uint pAnimationIterations,
        bool pReverseAnimation)
    {
        // Both bitmaps are serialized into memory streams, which are rewound to position 0 so that
        // MagickImage reads each from its start. Without the rewind, reading would begin at the
        // end of the written data.
        using var stream1 = new MemoryStream();
        using var stream2 = new MemoryStream();
        pBitmap1.Save(stream1);
        pBitmap2.Save(stream2);
        stream1.Position = 0L;
        stream2.Position = 0L;
        using var image1 = new MagickImage(stream1);
        using var image2 = new MagickImage(stream2);
        using var animation = new MagickImageCollection();
        animation.Add(image1);
        animation.Add(image2);
        // Morph inserts pMorphFrames blended frames between adjacent images. Two inputs with
        // pMorphFrames = 3 give five frames, indices 0 to 4.
        animation.Morph(pMorphFrames);
        foreach (var magickImage in animation)
        {
            magickImage.AnimationDelay = pAnimationDelay;
        }

        if (pReverseAnimation)
        {
            // Appends clones of the inner frames in reverse order, skipping the last and first, so
            // the turnaround and the loop back to frame 0 repeat no frame. With five frames it
            // appends indices 3, 2, 1, for eight in total. The start index is computed once, so
            // the appended clones do not extend the loop.
            for (var index = animation.Count - 2; index > 0; index--)
            {
                var magickImage = (MagickImage)animation[index].Clone();
                magickImage.AnimationDelay = pAnimationDelay;
                animation.Add(magickImage);
            }
        }

        if (animation.Count > 0)
        {
            // Iterations are set only on the first frame, which carries the loop count for the
            // whole GIF.
            animation[0].AnimationIterations = pAnimationIterations;
        }

        // The output is always GIF, whatever the stream's destination.
        animation.Write(pStream, MagickFormat.Gif);
    }

    /// <summary>
    /// Builds dialog filters in a fixed order: an optional combined known group, then one entry per
    /// selected format that has extensions, then an optional "*.*" entry. When pAllowReading is
    /// true, formats are chosen by IsNegated (set from write support in BuildFormatInfos);
    /// otherwise they are chosen by IsExact (read support).
    /// </summary>
    public static List<FilePickerFileType> BuildFilePickerTypes(bool pAllowReading,
        bool pAllowKnown, bool pAllowAll)
    {
        var reading = pAllowReading;
        var fileTypes = new List<FilePickerFileType>();

        // Get file types based on allowReading parameter
        var filteredFormats = FormatInfos.Values
            .Where(f => reading ? f.GetIsNegated() : f.GetIsExact())
            .ToList();

        // Add "Known" category
        if (pAllowKnown)
        {
            // Each extension becomes a glob, for example ".jpg" becomes "*.jpg". Distinct removes
            // patterns repeated across formats, and the group is added only if at least one
            // pattern results.
            var knownPatterns = filteredFormats
                .SelectMany(f => f.GetItems())
                .Select(e => "*" + e)
                .Distinct()
                .ToList();

            if (knownPatterns.Count > 0)
            {
                fileTypes.Add(new(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628535995)))
                {
                    Patterns = knownPatterns.AsReadOnly()
                });
            }
        }

        // Add individual format categories
        foreach (var fileFormat in filteredFormats)
        {
            // Formats without extensions are skipped, so no entry is added with an empty pattern
            // list.
            if (fileFormat.GetItems().Count > 0)
            {
                fileTypes.Add(new FilePickerFileType(fileFormat.ToString())
                {
                    Patterns = fileFormat.GetItems()
                        .Select(e => "*" + e)
                        .ToList()
                        .AsReadOnly()
                });
            }
        }

        // Add "All" category
        if (pAllowAll)
        {
            fileTypes.Add(new FilePickerFileType(LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628528287)))
            {
                Patterns = new List<string> { "*.*" }.AsReadOnly()
            });
        }

        return fileTypes;
    }
}
