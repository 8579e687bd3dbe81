/*
 * Serves one in-memory image: LoadAsync returns Ok with a clone of StaticImage, or Ok(null) when
 * it is null, and changing StaticImage sets ImageRequiresRefresh. ProcessAsync hands non-null
 * input to a setting that is an IProcessedSource. It returns that setting's failure as is and
 * wraps a success's value in Ok; any other input or setting passes through unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class StaticImageProcessor : ImageProcessorBase
{
    [ObservableProperty]
    private UMat? _staticImage;

    public StaticImageProcessor(UMat img, string displayPath, string mimeType) : base(displayPath, mimeType)
    {
        StaticImage = img;
    }

    partial void OnStaticImageChanged(UMat? oldValue, UMat? newValue) => ImageRequiresRefresh = true;

    protected override async Task<Result<UMat?>> ProcessAsync(UMat? input, Transform setting, CancellationToken ct = default)
    {
        if (
            input is not null
            && setting is IProcessedSource behaveSettings
        )
        {
            Result<UMat?> res = await behaveSettings.ProcessAsync(input, ct);
            if (res.IsFailed)
            {
                return res;
            }

            input = res.Value;
        }

        return Result.Ok(input);
    }

    protected override Task<Result<UMat?>> LoadAsync(CancellationToken ct = default) =>
        Task.FromResult(Result.Ok(StaticImage?.Clone()));
}
