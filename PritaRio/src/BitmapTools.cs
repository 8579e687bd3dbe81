/*
 * Scales bitmaps into a fixed pixel size, creates empty bitmaps with another bitmap's dimensions
 * and DPI, and reads one pixel's color. FitToSize and CreateBlankBitmap both return render-target
 * bitmaps, while GetPixelColor copies a single pixel through a pinned buffer.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Serilog;
using System;
using System.Linq;
using System.Text.Json;

   internal static class BitmapTools
 {
    public static Avalonia.Media.Imaging.Bitmap FitToSize(Avalonia.Media.Imaging.Bitmap source, Avalonia.PixelSize size)
    {
        int targetWidth = size.Width;
        int targetHeight = size.Height;
        int iw = source.PixelSize.Width;
        int ih = source.PixelSize.Height;
        Avalonia.Media.Imaging.RenderTargetBitmap result = new(size);
        double cx = ((double)targetWidth) / iw;
        double cy = ((double)targetHeight) / ih;
        // The smaller ratio keeps the aspect ratio and fits both sides; for example, 200x100 into
        // 100x100 gives cx 0.5 and cy 1, so scale 0.5 yields 100x50.
        double scale = System.Math.Min(cx, cy);
        int scaledWidth = (int)(iw * scale);
        int scaledHeight = (int)(ih * scale);
        // This centers the scaled image; in that example y0 = (100-50)/2 = 25, leaving blank bands
        // above and below.
        int x0 = (targetWidth - scaledWidth) / 2;
        int y0 = (targetHeight - scaledHeight) / 2;
        using Avalonia.Media.DrawingContext ctx = result.CreateDrawingContext();
        ctx.DrawImage(source, new Avalonia.Rect(0, 0, iw, ih), new Avalonia.Rect(x0, y0, scaledWidth, scaledHeight));
        return result;
    }

    public static Avalonia.Media.Imaging.Bitmap CreateBlankBitmap(Avalonia.Media.Imaging.Bitmap bitmap)
    => new Avalonia.Media.Imaging.RenderTargetBitmap(bitmap.PixelSize, bitmap.Dpi);

    public static System.Nullable<Avalonia.Media.Color> GetPixelColor(this Avalonia.Media.Imaging.Bitmap bitmap, int x, int y)
    {
        // Valid indices run from zero to Width-1 and Height-1.
        if (x < 0 || y < 0 || x >= bitmap.PixelSize.Width || y >= bitmap.PixelSize.Height)
        { throw new System.ArgumentOutOfRangeException(EmbeddedStrings.Lookup(-628536296)); }
        Avalonia.PixelRect rect = new(x, y, 1, 1);
        byte[] buffer = new byte[4];
        // Pinning stops the array moving while CopyPixels writes through its raw address.
        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(rect, handle.AddrOfPinnedObject(), buffer.Length, 4);
            // The bytes are read as blue, green, red, alpha.
            byte b = buffer[0];
            byte g = buffer[1];
            byte r = buffer[2];
            byte a = buffer[3];
            return Avalonia.Media.Color.FromArgb(a, r, g, b);
        }
        finally { handle.Free(); }
    }
 }
