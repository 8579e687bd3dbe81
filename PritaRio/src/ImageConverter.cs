using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Color = Avalonia.Media.Color;
using Point = Avalonia.Point;
using ImageMagick;
using FluentResults;
using System.Runtime.InteropServices;

internal sealed class ImageConverter
{
    /// <summary>Converts to an OpenCV matrix.</summary>
    /// <param name="image">The image.</param>
    /// <returns>An OpenCV matrix.</returns>
    public static Mat MagickImageToMat(MagickImage image)
    {
        // Magick.NET reports dimensions as unsigned; the casts assume both fit in an int.
        var width = (int)image.Width;
        var height = (int)image.Height;

        // The BGRA mapping yields 4 bytes per pixel in OpenCV's native channel order, matching the
        // CV_8UC4 matrix below; a 10x2 image gives 80 bytes.
        byte[] bitmapData = image.GetPixels().ToByteArray(PixelMapping.BGRA);
        if (bitmapData == null)
        {
            return null;
        }

        var mat = new Mat(height, width, MatType.CV_8UC4);
        // Copies the whole buffer into the matrix memory, so the buffer length must equal width *
        // height * 4.
        Marshal.Copy(bitmapData, 0, mat.Data, bitmapData.Length);

        return mat;
    }

    /// <summary>Converts to a MagickImage.</summary>
    /// <exception cref="NotSupportedException">
    /// Thrown when the requested operation is not supported.
    /// </exception>
    /// <param name="mat">The matrix.</param>
    /// <returns>A MagickImage.</returns>
    public static MagickImage MatToMagickImage(Mat mat)
    {
        var width = mat.Width;
        var height = mat.Height;
        var channels = mat.Channels();

        // Assumes one byte per channel and rows with no padding; a 3-channel 10x2 matrix needs 60
        // bytes.
        var totalBytes = width * height * channels;
        var imageData = new byte[totalBytes];
        Marshal.Copy(mat.Data, imageData, 0, totalBytes);

        // Channel order is passed as BGR/BGRA, matching the order produced by MagickImageToMat.
        var map = channels switch
        {
            3 => "BGR",
            4 => "BGRA",
            _ => throw new NotSupportedException($"Channels '{channels}' not supported.")
        };

        var readSettings = new PixelReadSettings((uint)width, (uint)height, StorageType.Char, map);

        var result = new MagickImage();
        result.ReadPixels(imageData, readSettings);

        return result;
    }

    /// <summary>Converts to an OpenCV matrix.</summary>
    /// <param name="image">The image.</param>
    /// <returns>An OpenCV matrix.</returns>
    public static UMat MagickImageToUMat(MagickImage image)
    {
        var width = (int)image.Width;
        var height = (int)image.Height;

        byte[] bitmapData = image.GetPixels().ToByteArray(PixelMapping.BGRA);
        if (bitmapData == null)
        {
            return null;
        }

        // The temporary Mat is disposed on return; CopyTo gives the UMat its own copy of the data.
        using var mat = new Mat(height, width, MatType.CV_8UC4);
        Marshal.Copy(bitmapData, 0, mat.Data, bitmapData.Length);
        var result = new UMat();
        mat.CopyTo(result);
        return result;
    }

    /// <summary>Converts to a MagickImage.</summary>
    /// <exception cref="NotSupportedException">
    /// Thrown when the requested operation is not supported.
    /// </exception>
    /// <param name="mat">The matrix.</param>
    /// <returns>A MagickImage.</returns>
    public static MagickImage UMatToMagickImage(UMat mat)
    {
        var width = mat.Width;
        var height = mat.Height;
        var channels = mat.Channels();

        var totalBytes = width * height * channels;
        var imageData = new byte[totalBytes];
        // GetMat maps the UMat into host memory for reading; the mapping must be disposed before
        // the UMat is used again.
        using (Mat dataMat = mat.GetMat(AccessFlag.READ))
        {
            Marshal.Copy(dataMat.Data, imageData, 0, totalBytes);
        }

        var map = channels switch
        {
            3 => "BGR",
            4 => "BGRA",
            _ => throw new NotSupportedException($"Channels '{channels}' not supported.")
        };

        var readSettings = new PixelReadSettings((uint)width, (uint)height, StorageType.Char, map);

        var result = new MagickImage();
        result.ReadPixels(imageData, readSettings);

        return result;
    }
}
