/*
 * Turns an ImageBinary into a Bitmap for a binding, with an optional target size taken from the
 * converter parameter.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using System;
using System.Collections;
using System.Globalization;
using Selnemex.Bradelix.Serialization;

internal sealed class ImageBinaryToBitmapConverter : IValueConverter {
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        if (value is not ImageBinary img)
            return null;

        int?   w   = null;
        int?   h   = null;

        // A list gives width, then height, and each is used only if it is an int. A single
        // positive int sets both, so 32 yields 32 by 32. Any other parameter leaves both null.
        if (parameter is IList list) {
            if (list.Count > 0 && list[0] is int iw)
                w = iw;

            if (list.Count > 1 && list[1] is int ih)
                h = ih;
        } else if (parameter is int single && single > 0) {
            w = single;
            h = single;
        }

        // A failed conversion yields null instead of throwing.
        return ImageHelper.TryToBitmap(img, out Bitmap result, w, h)
            ? result
            : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
        throw new NotImplementedException();
    }
}
