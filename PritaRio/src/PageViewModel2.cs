/*
 * Pads an image with a constant-colour border until it matches the size of the source document's
 * freshly reloaded image. The constructor links this object to the padding settings view model,
 * which reruns the transforms whenever any observable property here changes. ProcessAsync reloads
 * the source, works out per-side padding, copies the image with the border and then disposes the
 * reloaded image.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class PageViewModel2 : ObservableObject,
                                               IProcessedSource,
                                               Transform
{
    private readonly IDocumentCommands _documentCommands;

    [ObservableProperty]
    private ObservableModel? _settingsViewModel;

    [ObservableProperty]
    private IDocumentItem? _source;

    [ObservableProperty]
    private string? _summary;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private Color _paddingColor = Colors.Transparent;

    [ObservableProperty]
    private bool _padMode = true;

    public PageViewModel2(PaddingSettingsViewModel settingsViewModel, IDocumentCommands documentCommands)
    {
        SettingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
        // BackingTransform must be assigned before the next line subscribes through it. After
        // that, any property change, including PaddingColor or PadMode, reapplies the transforms.
        settingsViewModel.BackingTransform = this;
        settingsViewModel.BackingTransform.PropertyChanged += (_, _) => settingsViewModel.ApplyTransforms();
        _documentCommands = documentCommands ?? throw new ArgumentNullException(nameof(documentCommands));
        Title = LocalizationManager.GetDefaultInstance().Translate("rt_ViewOpsPerspective");
    }

    public async Task<Result<UMat>> ProcessAsync(UMat image,
                                                 CancellationToken cancellationToken = default)
    {
        // The reference is the document as loaded, before its steps: its altered image is the one
        // this step is helping to build.
        var src = await Source!.ReloadImageAsync(cancellationToken);
        if (src.IsFailed)
        {
            return src;
        }

        var srcMat = src.Value;

        try
        {
            // Math.Max keeps padding at zero when the image is already larger on an axis, so
            // nothing is cropped. For example, a source 1000 wide and an image 899 wide give padX
            // 101.
            var padX = Math.Max(0, srcMat.Cols - image.Cols);
            var padY = Math.Max(0, srcMat.Rows - image.Rows);
            // PadMode centres the image: padX 101 gives left 50 and right 51, with the odd pixel
            // going right. Otherwise all padding goes to the right and bottom.
            var left = PadMode ? padX / 2 : 0;
            var top = PadMode ? padY / 2 : 0;

            var dest = new UMat();
            // The Scalar is filled B, G, R, A to match OpenCV's channel order.
            Cv2.CopyMakeBorder(image, dest, top, padY - top, left, padX - left,
                               BorderTypes.Constant,
                               new Scalar(PaddingColor.B,
                                          PaddingColor.G,
                                          PaddingColor.R,
                                          PaddingColor.A));
            return dest;
        }
        catch (Exception e)
        {
            // Exceptions from the border copy are returned as a failed Result rather than thrown.
            return Result.Fail<UMat>(new ExceptionalError(e));
        }
        finally
        {
            // This runs on both success and failure, so the reloaded source, used only for its
            // size, is always released.
            srcMat.Dispose();
        }
    }
}
