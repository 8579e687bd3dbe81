using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentResults;
using OpenCvSharp;

internal sealed partial class StaticImageProcessor : ImageProcessorBase
{
    [ObservableProperty]
    private UMat? _staticImage;

    public StaticImageProcessor(UMat img, string name, string todoViewTab) : base(name, todoViewTab)
    {
        StaticImage = img;
    }

    /// <summary>
    /// Any new image, including null, marks the output stale so it is reloaded.
    /// </summary>
    partial void OnStaticImageChanged(UMat? oldValue, UMat? newValue) => ImageRequiresRefresh = true;

    protected override async Task<Result<UMat?>> ProcessAsync(UMat? input, Transform setting, CancellationToken ct = default)
    {
        // With no input or a setting that is not an IProcessedSource, the input passes through
        // unchanged.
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

internal sealed class FileScoreRanker
{
    private readonly IDistanceCalculator _indicator;
    private readonly double _threshold;

    public FileScoreRanker(
        IDistanceCalculator indicator, double threshold
    )
    {
        // Similarity scores are compared on a 0-100 scale, so the threshold must be on it too.
        if (threshold < 0 || threshold > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(threshold), "The threshold must be in the range 0-100"
            );
        }

        _indicator = indicator;
        _threshold = threshold;
    }

    public async Task<List<ScaleContext>> RankFilesAsync(
        IStorageFile targetImage, IEnumerable<IStorageFile> choosenImages,
        int? limit, IProgress<Metrics>? progress,
        CancellationToken ct
    )
    {
        FrameSnapshot mainFeature = new(targetImage);
        // The target is excluded by reference; it is always added first with a score of 100.
        List<FrameSnapshot> features = choosenImages
            .Where(file => file != targetImage)
            .Select(file => new FrameSnapshot(file))
            .ToList();

        List<ScaleContext> calculatedFeatures =
            [new ScaleContext(mainFeature, 100d)];
        int total = features.Count;
        int processed = 0;

        foreach (var feature in features)
        {
            ct.ThrowIfCancellationRequested();
            double sim = await _indicator.CalculateDistance(mainFeature, feature, ct);
            // Scores equal to the threshold are kept.
            if (sim >= _threshold)
            {
                calculatedFeatures.Add(new ScaleContext(feature, sim));
            }

            ++processed;
            // Percent is processed over total, e.g. 3 of 12 gives 25.
            progress?.Report(new Metrics(
                processed, total, (double)processed / total * 100
            ));
        }

        // Highest score first, so the target stays ahead of any file scoring below 100.
        calculatedFeatures.Sort((first, second) => second.GetScale().CompareTo(first.GetScale()));

        if (limit is not null)
        {
            // A limit of zero leaves an empty list, dropping the target too.
            int minLimit = Math.Min(limit.Value, calculatedFeatures.Count);
            calculatedFeatures = calculatedFeatures.Take(minLimit).ToList();
        }

        return calculatedFeatures;
    }
}
