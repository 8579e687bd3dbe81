/*
 * Pads an OpenCV image with a constant-colored border whose width on each side comes from four
 * margin properties. The constructor links this object to a PaddingViewModel settings object so
 * that every change notification re-runs that object's transforms, and ProcessAsync applies the
 * current margins and color.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class PaddingViewModel2 : ObservableObject, IProcessedSource, Transform
{
    [ObservableProperty]
    private ObservableModel _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem _source;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _title;

    /// <summary>
    /// These public fields back the Top, Bottom, Left and Right properties; writing a field
    /// directly skips the change notification, so the transforms are not re-run.
    /// </summary>
    public int BottomMargin;

    public int LeftMargin;

    public int RightMargin;

    public int TopMargin;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private Color? _paddingColor = default(Color);

    public PaddingViewModel2(PaddingViewModel settings)
    {
        SettingsViewModel = settings ?? throw new ArgumentNullException(EmbeddedStrings.Lookup(-628537905));
        settings.BackingTransform = this;
        // Every change notification raised by this object calls ApplyTransforms on the settings
        // object, including the Title set just below.
        settings.BackingTransform.PropertyChanged += (_, _) => settings.ApplyTransforms();
        Title = LocalizationManager.GetDefaultInstance().Translate(EmbeddedStrings.Lookup(-628526407));
    }

    public int Bottom
    {
        get => BottomMargin;
        set => SetProperty(ref BottomMargin, value);
    }

    public int Left
    {
        get => LeftMargin;
        set => SetProperty(ref LeftMargin, value);
    }

    public int Right
    {
        get => RightMargin;
        set => SetProperty(ref RightMargin, value);
    }

    public int Top
    {
        get => TopMargin;
        set => SetProperty(ref TopMargin, value);
    }

    public async Task<Result<UMat>> ProcessAsync(UMat image, CancellationToken cancellationToken = default)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }

            if (image is null)
            {
                // A null image passes through as a successful result holding null.
                return Result.Ok(image);
            }

            // Negative margins throw here, and the catch below turns that into a failed result
            // carrying the exception message.
            if (Left < 0 || Top < 0 || Right < 0 || Bottom < 0)
            {
                throw new ArgumentException(EmbeddedStrings.Lookup(-628537928));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }

            // OpenCV expects channels in B, G, R, A order; with no color set, every channel is
            // zero.
            Scalar paddingColor = PaddingColor.HasValue
                ? new Scalar(PaddingColor.Value.B, PaddingColor.Value.G, PaddingColor.Value.R, PaddingColor.Value.A)
                : new Scalar(0, 0, 0, 0);

            var result = new UMat(UMatUsageFlags.None);
            // Top and Bottom add rows and Left and Right add columns, so an image 100 wide and 50
            // high, padded with Top 10, Bottom 5, Left 3 and Right 2, becomes 105 wide and 65
            // high.
            Cv2.CopyMakeBorder(image, result, Top, Bottom, Left, Right, BorderTypes.Constant, paddingColor);

            // Cancellation noticed after padding still discards the padded image and reports
            // failure.
            if (cancellationToken.IsCancellationRequested)
            {
                return Result.Fail(string.Empty);
            }

            return Result.Ok(result);
        }
        catch (Exception ex)
        {
            return Result.Fail(ex.Message);
        }
    }
}
