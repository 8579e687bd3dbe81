/*
 * Crops an image to the bounding box of pixels whose fourth channel is nonzero. The constructor
 * ties itself to a settings object so that every property change here calls that object's
 * ApplyTransforms. ProcessAsync scans and crops on a worker thread and returns cancellation and
 * errors as failed Results rather than throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class CropViewModel : ObservableObject, IProcessedSource, Transform
{
    public CropViewModel(TransformTrimViewModel settings)
    {
        SettingsViewModel = settings ?? throw new ArgumentNullException(nameof(settings));
        settings.BackingTransform = this;
        // BackingTransform is this instance, so the handler fires on every property change here,
        // including the trim toggles.
        settings.BackingTransform.PropertyChanged += (s, e) => settings.ApplyTransforms();
        
        Title = LocalizationManager.GetDefaultInstance().Translate("");
    }

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private ObservableModel _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem? _source;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _title;

    public bool TrimBottomEnabled = true;

    public bool TrimLeftEnabled = true;

    public bool TrimRightEnabled = true;

    public bool TrimTopEnabled = true;

    /// <summary>
    /// Each Trim property writes its public field through SetProperty. Only changes made through
    /// the property raise PropertyChanged; writing the field directly does not.
    /// </summary>
    public bool TrimBottom
    {
        get => TrimBottomEnabled;
        set => SetProperty(ref TrimBottomEnabled, value);
    }

    public bool TrimLeft
    {
        get => TrimLeftEnabled;
        set => SetProperty(ref TrimLeftEnabled, value);
    }

    public bool TrimRight
    {
        get => TrimRightEnabled;
        set => SetProperty(ref TrimRightEnabled, value);
    }

    public bool TrimTop
    {
        get => TrimTopEnabled;
        set => SetProperty(ref TrimTopEnabled, value);
    }

    public async Task<Result<UMat>> ProcessAsync(UMat input, CancellationToken ct = default)
    {
        try
        {
            if (ct.IsCancellationRequested)
                return Result.Fail(string.Empty);

            // A null input passes through as a successful result holding null.
            if (input is null)
                return Result.Ok(input);

            // This exception is caught below and becomes a failed result carrying its message.
            if (input.Channels() < 4)
                throw new ArgumentException("Input must have at least 4 channels (MaskedData, IsValidData).");

            if (ct.IsCancellationRequested)
                return Result.Fail(string.Empty);

            return await Task.Run<Result<UMat>>(() =>
            {
                ct.ThrowIfCancellationRequested();

                using var isValid = new UMat();
                Cv2.ExtractChannel(input, isValid, 3);

                using var sums = new UMat();
                using var nonZeros = new UMat();

                // Max reduction: sums becomes one row flagging columns that contain any valid
                // pixel, and nonZeros becomes one column flagging such rows.
                Cv2.Reduce(isValid, sums,     ReduceDimension.Row,    ReduceTypes.Max, (int)MatType.CV_8UC1);
                Cv2.Reduce(isValid, nonZeros, ReduceDimension.Column, ReduceTypes.Max, (int)MatType.CV_8UC1);

                ct.ThrowIfCancellationRequested();

                int minX = 0;
                int maxX = input.Width - 1;
                int minY = 0;
                int maxY = input.Height - 1;

                using (var sumsMat = sums.GetMat(AccessFlag.READ))
                using (var sumsMat2 = nonZeros.GetMat(AccessFlag.READ))
                {
                    // Each loop stops at the opposite bound, so at least one row and one column
                    // remain. For example, column flags 0,0,1,1,0 give minX 2, maxX 3 and width 2,
                    // while all-zero flags leave only the last column.
                    if (TrimLeft)
                        while (minX < maxX && sumsMat.At<byte>(0, minX) == 0) minX++;

                    if (TrimRight)
                        while (maxX > minX && sumsMat.At<byte>(0, maxX) == 0) maxX--;

                    if (TrimTop)
                        while (minY < maxY && sumsMat2.At<byte>(minY, 0) == 0) minY++;

                    if (TrimBottom)
                        while (maxY > minY && sumsMat2.At<byte>(maxY, 0) == 0) maxY--;
                }

                var width  = Math.Max(1, maxX - minX + 1);
                var height = Math.Max(1, maxY - minY + 1);

                var roiRect = new Rect(minX, minY, width, height);
                using var roiMat = new UMat(input, roiRect);

                // Copying gives the caller its own matrix, independent of the region view disposed
                // here, and the caller must dispose it.
                var inputCopy = new UMat();
                roiMat.CopyTo(inputCopy);

                if (ct.IsCancellationRequested)
                {
                    inputCopy.Dispose();
                    return Result.Fail(string.Empty);
                }

                return Result.Ok(inputCopy); // hand to caller
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the worker's checks or from Task.Run ends as a failed result with
            // an empty message.
            return Result.Fail(string.Empty);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message); // convert to FluentResults error
        }
    }
}
