/*
 * Applies a per-channel lookup table to a four-channel 8-bit image, and exposes the table, title,
 * summary, enabled flag and source as observable properties. ProcessAsync checks the input, then
 * runs a ChannelLutWorker on the thread pool. The worker reads the current Lut when it runs,
 * splits the image, maps channels 0 to 2 through the third, second and first tables, keeps channel
 * 3 as is, and merges the result into a new UMat. Cancellation is checked between stages and comes
 * back as a failed result with an empty message; any other exception becomes a failed result
 * carrying its message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class LutViewModel : ObservableObject, IProcessedSource, Transform
{
    /// <summary>
    /// Carries the input and token into the background task; it holds the owner rather than a copy
    /// of the tables, so a Lut replaced before it runs is the one used.
    /// </summary>
    private sealed class ChannelLutWorker
    {
#pragma warning disable IDE1006 // Naming Styles
        public UMat? input;
        public CancellationToken cancellationToken;
        public LutViewModel owner;
#pragma warning restore IDE1006 // Naming Styles
        public ChannelLutWorker(LutViewModel owner, UMat? input, CancellationToken cancellationToken)
        {
            this.owner = owner;
            this.input = input;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Each table is wrapped as a 1x256 single-channel 8-bit Mat, the shape Cv2.LUT takes for
        /// 8-bit input. Input is non-null here because ProcessAsync returns early on null.
        /// </summary>
        public Result<UMat> ApplyLut()
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var blueLut = Mat.FromPixelData(1, 256, MatType.CV_8UC1, owner.Lut.GetThirdTable());
            using var greenLut = Mat.FromPixelData(1, 256, MatType.CV_8UC1, owner.Lut.GetSecondTable());
            using var redLut = Mat.FromPixelData(1, 256, MatType.CV_8UC1, owner.Lut.GetFirstTable());
            Mat[] rgb;

            using (var lutMat = input!.GetMat(AccessFlag.READ))
            {
                Cv2.Split(lutMat, out rgb);
            }
            cancellationToken.ThrowIfCancellationRequested();
            using var blueT = new UMat();
            using var greenT = new UMat();
            using var redT = new UMat();

            using var blueSrc = new UMat();
            rgb[0].CopyTo(blueSrc);
            using var greenSrc = new UMat();
            rgb[1].CopyTo(greenSrc);
            using var redSrc = new UMat();
            rgb[2].CopyTo(redSrc);

            Cv2.LUT(blueSrc, blueLut, blueT);
            Cv2.LUT(greenSrc, greenLut, greenT);
            Cv2.LUT(redSrc, redLut, redT);

            cancellationToken.ThrowIfCancellationRequested();
            // Four slots because ProcessAsync only admits CV_8UC4; slot 3 reuses the split's
            // channel 3 Mat, which is disposed with the others in the loop below.
            var chans = new Mat[4];
            using (var br = blueT.GetMat(AccessFlag.READ))
                br.CopyTo(chans[0] = new Mat());
            using (var gr = greenT.GetMat(AccessFlag.READ))
                gr.CopyTo(chans[1] = new Mat());
            using (var rr = redT.GetMat(AccessFlag.READ))
                rr.CopyTo(chans[2] = new Mat());
            chans[3] = rgb[3];
            rgb[0].Dispose();
            rgb[1].Dispose();
            rgb[2].Dispose();

            // Not disposed here: ownership of the merged UMat passes to the caller through the
            // result.
            var temp = new UMat();
            using (var tempMat = new Mat())
            {
                Cv2.Merge(chans, tempMat);
                tempMat.CopyTo(temp);
            }
            foreach (var c in chans) c.Dispose();
            return Result.Ok(temp);
        }

    }

    [ObservableProperty]
    private ObservableModel? settingsViewModel;

    [ObservableProperty]
    private IDocumentItem? source;

    [ObservableProperty]
    private string? summary;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private LookupTables lut;

    [ObservableProperty]
    private bool isEnabled = true;

    public LutViewModel()
    {
        Title = EmbeddedStrings.Lookup(-628538358);
        Lut = LookupTables.CreateIdentity();
    }

    public async Task<Result<UMat>> ProcessAsync(UMat input, CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null input comes straight back as a successful result with no value.
            if (input is null) return Result.Ok(input);
            if (input.Type() != MatType.CV_8UC4)
                throw new NotSupportedException($"Expected CV_8UC4, got {input.Type()}");

            var worker = new ChannelLutWorker(this, input, cancellationToken);
            // The token also goes to Task.Run, so a cancellation before the task starts also ends
            // in the catch below.
            return await Task.Run(() =>
            {
                return worker.ApplyLut();

            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result.Fail(string.Empty);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
