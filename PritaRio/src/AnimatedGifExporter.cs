using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using FluentResults;

/// <summary>
/// Writes an animated GIF that morphs from the first image to the second, and back again when
/// looped.
/// </summary>
internal sealed class AnimatedGifExporter : IImageComparer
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
    // Frames between the two images is rate times seconds, rounded, and never below one; each
    // frame shows for one frame time, in hundredths of a second. For example, 12 fps over 1.2 s
    // gives 14 morph frames of 8/100 s each.
    uint morphFrames = (uint)Math.Max(1, (int)Math.Round(rate * duration.TotalSeconds));
    uint delay = (uint)Math.Max(1, (int)Math.Round(100.0 / rate));

    try
    {
      // The animation is built in memory, so a cancelled export writes no file at all. The morph
      // cannot be stopped part way, so a cancel stops waiting for it at once and the morph still
      // running then writes nothing.
      await Task.Run(() =>
      {
        using var stream = new MemoryStream();
        ImageFormats.WriteMorphAnimation(first, second, stream, morphFrames, delay, 0, looped);
        ct.ThrowIfCancellationRequested();
        File.WriteAllBytes(outputPath, stream.ToArray());
      }, ct).WaitAsync(ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      return Result.Fail(ex.Message);
    }

    return Result.Ok();
  }
}
