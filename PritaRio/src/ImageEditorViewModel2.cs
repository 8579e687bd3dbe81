/*
 * Rotates a UMat image about its center by the Angle property. With Crop set, the output keeps the
 * input size; otherwise the canvas grows to fit the rotated bounds. The constructor makes this
 * object the view model's backing transform and subscribes so property changes rerun
 * ApplyTransforms. ProcessAsync checks cancellation before and during the background warp. It
 * returns a failed Result with an empty message on cancellation and with the exception message on
 * other errors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class ImageEditorViewModel2 : ObservableObject, IProcessedSource, Transform
{

    #region --- DATA MEMBERS ---

    [ObservableProperty]
    private IDocumentItem _source;

    [ObservableProperty]
    public int _angle;

    [ObservableProperty]
    public bool _crop;
    #endregion

    #region --- CONSTRUCTORS ---

    public ImageEditorViewModel2(TransformViewModel viewModel)
    {
        SettingsViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        viewModel.BackingTransform = this;
        // The handler is attached after the assignment, so later changes such as Angle or Crop
        // reapply the view model's transforms.
        viewModel.BackingTransform.PropertyChanged += (_, _) => viewModel.ApplyTransforms();
        Title = LocalizationManager.GetDefaultInstance().Translate("Tools.Rotate.Title");
    }

    #endregion
    #region --- DATA PROPERTIES ---

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _Summary;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private ObservableModel _settingsViewModel;

    #endregion

    #region --- INLINE METHODS ---
    #endregion

    #region --- PUBLIC METHODS ---

    public async Task<Result<OpenCvSharp.UMat>> ProcessAsync(OpenCvSharp.UMat image,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested) { return Result.Fail(string.Empty); }
            // A null image is passed through as a successful Result rather than a failure.
            if (image == null) { return Result.Ok(image); }

            // Normalize angle to [0, 360), so 450 becomes 90.
            var normalizedAngle = Angle % 360;
            // C# remainder keeps the dividend's sign, so -90 % 360 is -90, which this step turns
            // into 270.
            if (normalizedAngle < 0) { normalizedAngle += 360; }

            var angleRadians = normalizedAngle * Math.PI / 180d;

            var width = image.Width;
            var height = image.Height;
            var absCosine = Math.Abs(Math.Cos(angleRadians));
            var absSine = Math.Abs(Math.Sin(angleRadians));
            // These are the bounds of the rotated rectangle: a 100x50 image at 90 degrees gives
            // 50x100, and at 45 degrees about 106x106.
            var newWidth = (width * absCosine) + (height * absSine);
            var newHeight = (width * absSine) + (height * absCosine);

            int outWidth = Crop ? width : (int)Math.Round(newWidth);
            int outHeight = Crop ? height : (int)Math.Round(newHeight);

            if (cancellationToken.IsCancellationRequested) { return Result.Fail(string.Empty); }

            var output = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The angle is negated because OpenCV treats positive angles as counter-clockwise,
                // so a positive Angle turns the image clockwise.
                using var rotationMatrix = Cv2.GetRotationMatrix2D(
                    new Point2f(width / 2f, height / 2f), angle: -normalizedAngle, scale: 1d);

                if (!Crop)
                {
                    // Re-center the expanded bounding box in the output canvas.
                    var deltaX = (outWidth - width) / 2d;
                    var deltaY = (outHeight - height) / 2d;
                    // The translation is shifted by half the size change: 100x50 at 90 degrees
                    // outputs 50x100, giving deltaX -25 and deltaY 25.
                    rotationMatrix.Set(0, 2, rotationMatrix.At<double>(0, 2) + deltaX);
                    rotationMatrix.Set(1, 2, rotationMatrix.At<double>(1, 2) + deltaY);
                }

                cancellationToken.ThrowIfCancellationRequested();

                var result = new OpenCvSharp.UMat();
                // Areas of the output not covered by the source are filled with zeros.
                Cv2.WarpAffine(
                    src: image,
                    dst: result,
                    m: rotationMatrix,
                    dsize: new Size(outWidth, outHeight),
                    flags: InterpolationFlags.Linear,
                    borderMode: BorderTypes.Constant,
                    borderValue: Scalar.All(0));

                // Cancellation requested during the warp: dispose the result rather than return it.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Dispose();
                    return Result.Fail<OpenCvSharp.UMat>(string.Empty);
                }

                return Result.Ok(result);
            }, cancellationToken: cancellationToken).ConfigureAwait(false);

            return output;
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown inside the task, or a token already cancelled when Task.Run
            // starts, ends up here.
            return Result.Fail(string.Empty);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }
    #endregion

}
