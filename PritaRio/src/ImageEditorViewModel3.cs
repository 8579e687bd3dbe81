/*
 * Shifts an image by X and Y pixels and serves as the backing transform of the view model it is
 * given. The constructor subscribes to this object's own PropertyChanged, so changing X, Y or any
 * other observable property makes the view model reapply its transforms. ProcessAsync copies the
 * part of the input that stays inside the frame into a new frame of the same size and type whose
 * uncovered area stays zero-filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;
using System;
using System.Threading;
using System.Threading.Tasks;

sealed partial class ImageEditorViewModel3 : ObservableObject, IProcessedSource, Transform
{
    #region Properties
    [ObservableProperty] private bool _isEnabled = true;

    [ObservableProperty]
    public partial ObservableModel SettingsViewModel { get; set; }

    [ObservableProperty]
    public partial IDocumentItem? Source { get; set; }

    [ObservableProperty]
    public partial string? Summary { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; }

    [ObservableProperty]
    public partial int X { get; set; }

    [ObservableProperty]
    public partial int Y { get; set; }
    #endregion

    public ImageEditorViewModel3(TransformViewModel2 vm)
    {
        SettingsViewModel = vm ?? throw new ArgumentNullException(nameof(vm));
        vm.BackingTransform = this;
        // The handler is attached after SettingsViewModel and BackingTransform are set, so the
        // Title assignment below already triggers ApplyTransforms.
        vm.BackingTransform.PropertyChanged += (_, _) => vm.ApplyTransforms();
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628537972));
    }

    #region Implementations

    public async Task<Result<UMat>> ProcessAsync(UMat? input, CancellationToken token = default)
    {
        try
        {
            // Cancellation is reported as a failed result with an empty message instead of an
            // exception.
            if (token.IsCancellationRequested) return Result.Fail(string.Empty);
            // A null input is passed through as a successful result holding null.
            if (input is null) return Result.Ok(input);
            int frameWidth = input.Width;
            int frameHeight = input.Height;
            var movedFrame = new UMat(frameHeight, frameWidth, input.Type(), Scalar.All(0),
                UMatUsageFlags.None);
            // Worked example: a 100x80 frame with X = -10 and Y = 5 gives offsetX 10, offsetY 0,
            // movedX 0, movedY 5, width 90 and height 75, so input rect (10,0,90,75) lands at
            // (0,5,90,75).
            var offsetX = Math.Max(0, -X);
            var offsetY = Math.Max(0, -Y);
            var movedX = Math.Max(0, X);
            var movedY = Math.Max(0, Y);
            var width = frameWidth - Math.Abs(X);
            var height = frameHeight - Math.Abs(Y);

            // When |X| or |Y| reaches the frame size, nothing is copied and the result is all
            // zeros.
            if (width > 0 && height > 0)
            {
                var inputArea = new Rect(offsetX, offsetY, width, height);
                var outputArea = new Rect(movedX, movedY, width, height);
                if (token.IsCancellationRequested) return Result.Fail(string.Empty);
                input[inputArea].CopyTo(movedFrame[outputArea]);
            }

            if (token.IsCancellationRequested) return Result.Fail(string.Empty);
            await Task.CompletedTask;
            return Result.Ok(movedFrame);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }
    #endregion

}
