using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using OpenCvSharp;

/// <summary>
/// Converts images and rectangles between Avalonia and OpenCvSharp types. The async conversions do
/// their work on the thread pool. Each returns a new object that the caller must dispose.
/// </summary>
internal static class ImageConversions
{
    #region Bitmap>Mat

    /// <summary>
    /// Converts an Avalonia Bitmap to an OpenCvSharp CV_8U Mat.
    /// 
    /// If a channel count is explicitly provided, the decoded image will be converted accordingly. Otherwise, the decoded image's natural channel count is preserved.
    /// </summary>
    /// <param name="bitmap">
    /// Bitmap to convert
    /// </param>
    /// <param name="channels">
    /// Explicit requested channel count. Null to preserve the decoded image's natural channel count.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token to cancel the operation    
    /// </param>
    /// <returns>
    /// CV_8U Mat
    /// </returns>
    public static async Task<Mat> BitmapToMatAsync(Bitmap bitmap, int? channels, CancellationToken cancellationToken)
    {
        // Because the method is async, this exception faults the returned task instead of throwing
        // at the call site.
        if (bitmap is null) throw new ArgumentNullException(nameof(bitmap));

        // If the token is already cancelled, the task is cancelled without running.
        // ConfigureAwait(false) means the caller's code does not resume on the UI thread, so it
        // must not touch UI objects directly.
        return await Task.Run
        (() =>
        {
            //Check on every action to exit if cancellation is requested. If operation can't be cancelled throws OperationCanceledException up the stack.
            
            cancellationToken.ThrowIfCancellationRequested();

            using MemoryStream stream = new MemoryStream();
            // The bitmap is written out in an encoded image format, so OpenCV decodes it rather
            // than copying raw pixels.
            bitmap.Save(stream);

            byte[] buffer = stream.ToArray();

            cancellationToken.ThrowIfCancellationRequested();

            // Unchanged keeps the alpha channel, so the natural count can be 4 as well as 3 or 1.
            Mat src = Cv2.ImDecode(buffer, ImreadModes.Unchanged);

            //Null channel count values means no conversion will be applied, so just return the src
            //If the numbers are the same return src not converted colorwise.

            if (channels is null) return src;

            cancellationToken.ThrowIfCancellationRequested();

            // Only the count is checked here, so a request of 1 or 2 that matches the image is
            // returned without an error. Other values are rejected only when a conversion is
            // actually needed.
            if (src.Channels() == channels) return src;

            Mat converted = new Mat();

            switch (channels.Value)
            {
                case 3:
                    if (src.Channels() == 4)
                    {
                        // Drops the fourth channel and leaves the first three in their order.
                        Cv2.CvtColor(src, converted, ColorConversionCodes.RGBA2RGB);
                    }
                    else if (src.Channels() == 1)
                    {
                        // Copies the single gray value into all three channels.
                        Cv2.CvtColor(src, converted, ColorConversionCodes.GRAY2RGB);
                    }
                    else
                    {
                        throw new NotSupportedException($"Unable to convert image with {src.Channels()} channels into a 3 channel image.");
                    }
                    break;
                case 4:
                    if (src.Channels() == 3)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.RGB2RGBA);
                    }
                    else if (src.Channels() == 1)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.GRAY2RGBA);
                    }
                    else
                    {
                        throw new NotSupportedException($"Unable to convert image with {src.Channels()} channels into a 4 channel image.");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channels),"Can only explicitly convert to 3 or 4 channels.");
            }

            // Disposed only after a successful conversion. From here the caller owns only the
            // converted image.
            src.Dispose();
            return converted;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts an Avalonia Bitmap to an OpenCvSharp CV_8U UMat.
    /// 
    /// If a channel count is explicitly provided, the decoded image will be converted accordingly. Otherwise, the decoded image's natural channel count is preserved.
    /// </summary>
    /// <param name="bitmap">
    /// Bitmap to convert
    /// </param>
    /// <param name="channels">
    /// Explicit requested channel count. Null to preserve the decoded image's natural channel count.
    /// </param>
    /// <param name="cancellationToken">
    /// Cancellation token to cancel the operation    
    /// </param>
    /// <returns>
    /// CV_8U UMat
    /// </returns>
    public static async Task<UMat> BitmapToUMatAsync(Bitmap bitmap, int? channels, CancellationToken cancellationToken)
    {
        if (bitmap is null) throw new ArgumentNullException(nameof(bitmap));

        return await Task.Run
        (() =>
        {
            //Check on every action to exit if cancellation is requested. If operation can't be cancelled throws OperationCanceledException up the stack.
            
            cancellationToken.ThrowIfCancellationRequested();

            using MemoryStream stream = new MemoryStream();
            bitmap.Save(stream);
            byte[] buffer = stream.ToArray();

            cancellationToken.ThrowIfCancellationRequested();

            // Decoded on the host first and then copied into the UMat. The UMat holds its own copy
            // of the data, so the decoded Mat can be released right away.
            Mat decoded = Cv2.ImDecode(buffer, ImreadModes.Unchanged);
            UMat src = new UMat(UMatUsageFlags.None);
            decoded.CopyTo(src);
            decoded.Dispose();

            //Null channel count values means no conversion will be applied, so just return the buffer without any changes
            //If the numbers are the same return buffer not converted colorwise.

            if (channels is null) return src;

            cancellationToken.ThrowIfCancellationRequested();

            // As in the Mat version, a matching count returns early even if it is not 3 or 4.
            if (src.Channels() == channels) return src;

            UMat converted = new UMat(UMatUsageFlags.None);

            switch (channels.Value)
            {
                case 3:
                    if (src.Channels() == 4)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.RGBA2RGB);
                    }
                    else if (src.Channels() == 1)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.GRAY2RGB);
                    }
                    else
                    {
                        throw new NotSupportedException($"Unable to convert image with {src.Channels()} channels into a 3 channel image.");
                    }
                    break;
                case 4:
                    if (src.Channels() == 3)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.RGB2RGBA);
                    }
                    else if (src.Channels() == 1)
                    {
                        Cv2.CvtColor(src, converted, ColorConversionCodes.GRAY2RGBA);
                    }
                    else
                    {
                        throw new NotSupportedException($"Unable to convert image with {src.Channels()} channels into a 4 channel image.");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(channels),"Can only explicitly convert to 3 or 4 channels.");
            }

            src.Dispose();
            return converted;
        }, cancellationToken).ConfigureAwait(false);
    }

    #endregion
    #region Avalonia.Rect->OpenCv.Rect

    public static Rect ToCvRect(this Avalonia.Rect avaloniaRect)
    {
        // Each value is rounded on its own with the default midpoint-to-even rule. For example,
        // 2.5 becomes 2 and 3.5 becomes 4. Because of this, the right or bottom edge can move by
        // one pixel compared with X plus Width.
        return new Rect((int)Math.Round(avaloniaRect.X),(int)Math.Round(avaloniaRect.Y),(int)Math.Round(avaloniaRect.Width),(int)Math.Round(avaloniaRect.Height));
    }

    public static Avalonia.Rect ToAvaloniaRect(this Rect cvRect)
    {
        //No rounding as Avalonia already deals with floating point numbers internally
        return new Avalonia.Rect(cvRect.X, cvRect.Y, cvRect.Width, cvRect.Height);
    }

    #endregion
    #region OpenCvSharp Mat->Bitmap

    /// <summary>
    /// Encodes an OpenCvSharp.Mat into an uncompressed Avalonia Bitmap.
    /// </summary>
    /// <param name="mat"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task<Bitmap> MatToBitmapAsync(Mat mat, CancellationToken cancellationToken)
    {
        return await Task.Run
        (() =>
        {
            //Check on every action to exit if cancellation is requested. If operation can't be cancelled throws OperationCanceledException up the stack.
            
            cancellationToken.ThrowIfCancellationRequested();
            // PNG is lossless, so pixel values and any alpha channel are kept exactly.
            byte[] buffer = mat.ImEncode(FileFormats.Extension.PNG);

            cancellationToken.ThrowIfCancellationRequested();

            // The bitmap decodes from this stream, so the returned bitmap does not depend on the
            // Mat afterwards.
            return new Bitmap(new MemoryStream(buffer));
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes an OpenCvSharp.UMat into an uncompressed Avalonia Bitmap.
    /// </summary>
    /// <param name="umat"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public static async Task<Bitmap> UMatToBitmapAsync(UMat umat, CancellationToken cancellationToken)
    {
        if (umat is null) throw new ArgumentNullException(nameof(umat));

        return await Task.Run
        (() =>
        {

            //Check on every action to exit if cancellation is requested. If operation can't be cancelled throws OperationCanceledException up the stack.
            
            cancellationToken.ThrowIfCancellationRequested();

            Mat mat = new Mat();

            // The UMat data is copied into a host Mat so it can be encoded.
            umat.CopyTo(mat);

            cancellationToken.ThrowIfCancellationRequested();

            byte[] buffer = mat.ImEncode(FileFormats.Extension.PNG);

            cancellationToken.ThrowIfCancellationRequested();

            return new Bitmap(new MemoryStream(buffer));
        }, cancellationToken).ConfigureAwait(false);
    }

    #endregion
}
