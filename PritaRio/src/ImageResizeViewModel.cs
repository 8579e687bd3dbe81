/*
 * Wraps an OpenCV resize as a transform step whose settings are observable properties, and reports
 * the outcome as a FluentResults result instead of throwing. The constructor registers this object
 * as the backing transform of a CanvasSizeViewModel and makes that model reapply its transforms
 * whenever any property here changes. ProcessAsync reads the size, scale toggles and aspect-ratio
 * flag when it is called and picks target dimensions on the calling thread. It then runs the
 * OpenCV work on the thread pool. Cancellation and exceptions become failed results, and each
 * successful non-null result is a new UMat for the caller to dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using FluentResults;

using OpenCvSharp;

internal sealed partial class ImageResizeViewModel : ObservableObject, IProcessedSource, Transform
{
    #region Properties

    [ObservableProperty]
    private ObservableModel? _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem? _source;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private string _title;

    /// <summary>
    /// Requested height in pixels; read only when ScaleHeight is set, and values below 1 are
    /// clamped to 1.
    /// </summary>
    [ObservableProperty]
    private int _height;

    [ObservableProperty]
    private bool _scaleHeight;

    [ObservableProperty]
    private bool _scaleWidth;

    /// <summary>
    /// Requested width in pixels; read only when ScaleWidth is set, and values below 1 are clamped
    /// to 1.
    /// </summary>
    [ObservableProperty]
    private int _width;

    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// On by default, so setting one side derives the other from the source proportions unless this
    /// is turned off.
    /// </summary>
    [ObservableProperty]
    private bool _maintainAspectRatio = true;

    #endregion

    #region Constructor

    public ImageResizeViewModel(CanvasSizeViewModel settings)
    {
        SettingsViewModel = settings ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628538093));
        settings.BackingTransform = this;
        // Any property change on this object makes the settings reapply their transforms,
        // including the Title assignment below if it changes the value.
        settings.BackingTransform.PropertyChanged += (_, _) => settings.ApplyTransforms();
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628538106));
    }

    #endregion

    #region Helper Methods
	/// <summary>
	/// Scales <paramref name="input"/> by the requested width and/or height,
	/// honouring the maintain-aspect-ratio toggle. When both dimensions are scaled
	/// with the aspect ratio kept, the image is fitted inside the requested size.
	/// </summary>
    public async Task<Result<UMat>> ProcessAsync(UMat input, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested) return Result.Fail(string.Empty);
            // A null input is passed through as a successful result, not as a failure.
            if (input is null) return Result.Ok(input);
            if (cancellationToken.IsCancellationRequested)
                return Result.Fail(string.Empty);

            // Nothing to scale: hand back a copy.
            if (!ScaleWidth && !ScaleHeight)
            {
                // Even with no scaling a new UMat is returned, so the caller can dispose the
                // result separately from the input.
                var copy = new UMat();
                input.CopyTo(copy);
                return Result.Ok(copy);
            }

            int targetWidth = input.Width;
            int targetHeight = input.Height;

            if (MaintainAspectRatio)
            {
                // Original dimensions in double
                double srcW = input.Width;
                double srcH = input.Height;

                // If only one dimension is being scaled, derive the other to preserve source AR:
                if (ScaleWidth && !ScaleHeight)
                {
                    targetWidth = Math.Max(1, Width);
                    // Example: an 800x600 source with Width 400 gives a factor of 0.5, so the
                    // height becomes round(600 × 0.5) = 300.
                    targetHeight = Math.Max(1, (int)Math.Round(srcH * (targetWidth / srcW)));
                }
                else if (!ScaleWidth && ScaleHeight)
                {
                    targetHeight = Math.Max(1, Height);
                    targetWidth = Math.Max(1, (int)Math.Round(srcW * (targetHeight / srcH)));
                }
                else if (ScaleWidth && ScaleHeight)
                {
                    // Example: fitting 800x600 into 400x400 gives scaleW 0.5 and scaleH about
                    // 0.667. The smaller factor, 0.5, is used, so the fitted size is 400x300 and
                    // neither side exceeds its target.
                    int targetW = Math.Max(1, Width);
                    int targetH = Math.Max(1, Height);

                    // Scale to fit inside the canvas to preserve AR
                    double scaleW = targetW / (double)input.Width;
                    double scaleH = targetH / (double)input.Height;
                    double scale = Math.Min(scaleW, scaleH);

                    int fitWidth = Math.Max(1, (int)Math.Round(input.Width * scale));
                    int fitHeight = Math.Max(1, (int)Math.Round(input.Height * scale));

                    // If the token is cancelled before the task starts, or the check inside
                    // throws, the resulting OperationCanceledException is caught below and
                    // returned as a failed result.
                    return await Task.Run<Result<UMat>>(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Resize into fit box
                        using var fitted = new UMat();
                        Cv2.Resize(input, fitted, new Size(fitWidth, fitHeight), interpolation: InterpolationFlags.Linear);

                        // Center offsets into final canvas
                        int offsetX = (targetW - fitWidth) / 2;
                        int offsetY = (targetH - fitHeight) / 2;

                        // Centred region of the fitted image that lies within the canvas
                        int copyW = Math.Min(targetW, fitWidth);
                        int copyH = Math.Min(targetH, fitHeight);
                        // For the 400x300 example the offsets are 0 and 50, so the rectangle
                        // starts at (0,0) and covers the whole fitted image. The returned image
                        // therefore keeps the fitted size, not the full target size.
                        var srcRect = new Rect(Math.Max(0, -offsetX), Math.Max(0, -offsetY), copyW, copyH);

                        // The ROI shares memory with fitted, which is disposed when the lambda
                        // ends, so its pixels are copied into a separate UMat before returning.
                        using var srcRoi = new UMat(fitted, srcRect);
                        var cropped = new UMat();
                        srcRoi.CopyTo(cropped);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            // The copy is released here because it will not be handed to the
                            // caller on a cancelled run.
                            cropped.Dispose();
                            return Result.Fail(string.Empty);
                        }

                        return Result.Ok(cropped);
                    }, cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                // Without aspect ratio each selected side is set on its own, so the image may be
                // stretched; a side that is not selected keeps its source size.
                if (ScaleWidth) targetWidth = Math.Max(1, Width);
                if (ScaleHeight) targetHeight = Math.Max(1, Height);
            }

            return await Task.Run<Result<UMat>>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var resizedImage = new UMat();
                Cv2.Resize(input, resizedImage, new Size(targetWidth, targetHeight),
                            interpolation: InterpolationFlags.Linear);

                if (cancellationToken.IsCancellationRequested)
                {
                    resizedImage.Dispose();
                    return Result.Fail(string.Empty);
                }

                return Result.Ok(resizedImage);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result.Fail(string.Empty);
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failure carrying its message.
            return Result.Fail(ex.Message);
        }
    }
    #endregion
}
