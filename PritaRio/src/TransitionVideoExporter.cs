/*
 * Turns two bitmaps into an MP4 that shows the first image, then the second, and with looped the
 * first again, each held for duration at rate frames per second. The bitmaps are decoded to OpenCV
 * matrices off the calling thread. A producer then pushes frame copies into a channel while a
 * consumer writes them to a temporary file, which is moved to outputPath once both finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using FluentResults;
using OpenCvSharp;

internal sealed class TransitionVideoExporter : IImageComparer
{
  public async Task<Result> CompareImagesAsync(
    Bitmap first,
    Bitmap second,
    string outputPath,
    int rate,
    TimeSpan duration,
    bool looped = true,
    CancellationToken ct = default)
  {
    UMat firstMat = await Task.Run(() => ToUMat(first), ct);
    UMat secondMat = await Task.Run(() => ToUMat(second), ct);

    List<UMat> frames = [firstMat, secondMat];
    if (looped)
      frames.Add(firstMat.Clone());

    // Frames per image, at least 1: rate 30 and 2 seconds give 60, so a looped export has 180
    // frames.
    int frameCount = Math.Max(1, (int)Math.Round(rate * duration.TotalSeconds));

    Channel<Mat> channel = Channel.CreateUnbounded<Mat>(
      new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

    // The frame size comes from the first bitmap; frames of another size are resized to it.
    var size = new Size(first.PixelSize.Width, first.PixelSize.Height);
    // OpenCV picks the container from the file name, so the MP4 is written under a temporary
    // .mp4 name and moved to the output path only once it is complete.
    string videoPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mp4");
    var writer = new VideoWriter(videoPath, FourCC.MP4V, rate, size);

    try
    {
      await Task.WhenAll(WriteFramesAsync(), RecordFramesAsync());
      File.Move(videoPath, outputPath, true);
    }
    finally
    {
      // After a successful move the temporary path no longer exists, and File.Delete ignores a
      // missing file.
      File.Delete(videoPath);
    }

    return Result.Ok();

    async Task WriteFramesAsync()
    {
      try
      {
        foreach (UMat frame in frames)
        {
          ct.ThrowIfCancellationRequested();
          Mat mat = new();
          frame.CopyTo(mat);
          if (mat.Size() != size)
            Cv2.Resize(mat, mat, size);
          for (int i = 0; i < frameCount; i++)
            await channel.Writer.WriteAsync(mat.Clone(), ct);
          mat.Dispose();
        }
      }
      finally
      {
        // Completing in finally lets the reader's loop end even when writing fails or is
        // cancelled.
        channel.Writer.Complete();
        foreach (UMat frame in frames)
          frame.Dispose();
      }
    }

    async Task RecordFramesAsync()
    {
      try
      {
        await foreach (Mat matrix in channel.Reader.ReadAllAsync(ct))
        {
          using (matrix)
            writer.Write(matrix);
        }
      }
      finally
      {
        writer.Release();
        writer.Dispose();
      }
    }

    static UMat ToUMat(Bitmap bitmap)
    {
      using var stream = new MemoryStream();
      bitmap.Save(stream);
      using Mat decoded = Cv2.ImDecode(stream.ToArray(), ImreadModes.Color);
      UMat result = new();
      decoded.CopyTo(result);
      return result;
    }
  }
}
