/*
 * Scores a set of image files against one target through the injected distance calculator and
 * keeps those scoring at or above the threshold. The kept files are returned best first and are
 * optionally cut to a limit. Each file is wrapped in a FrameSnapshot and compared one after
 * another, and progress is reported after every comparison.
 */
using Avalonia.Platform.Storage;

internal sealed class FileScoreRanker
{
    private readonly IDistanceCalculator _indicator;
    private readonly double _threshold;

    public FileScoreRanker(
        IDistanceCalculator indicator, double threshold
    )
    {
        // Scores are checked against this value on a 0 to 100 scale, so any value outside that
        // range is rejected here.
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
        List<FrameSnapshot> features = choosenImages
            .Where(file => file != targetImage)
            .Select(file => new FrameSnapshot(file))
            .ToList();

        // The target starts the list with a fixed score of 100 and skips the threshold. It was
        // left out of features by reference comparison, so it is never scored against itself.
        List<ScaleContext> calculatedFeatures =
            [new ScaleContext(mainFeature, 100d)];
        int total = features.Count;
        int processed = 0;

        foreach (var feature in features)
        {
            ct.ThrowIfCancellationRequested();
            double sim = await _indicator.CalculateDistance(mainFeature, feature, ct);
            if (sim >= _threshold)
            {
                calculatedFeatures.Add(new ScaleContext(feature, sim));
            }

            ++processed;
            // The percentage is processed over total, so 3 of 12 gives 25. With no other files the
            // loop never runs, so there is no division by zero.
            progress?.Report(new Metrics(
                processed, total, (double)processed / total * 100
            ));
        }

        // Comparing second to first sorts the list in descending order.
        calculatedFeatures.Sort((first, second) => second.GetScale().CompareTo(first.GetScale()));

        // A null limit returns every kept entry, and the limit count includes the target.
        if (limit is not null)
        {
            int minLimit = Math.Min(limit.Value, calculatedFeatures.Count);
            calculatedFeatures = calculatedFeatures.Take(minLimit).ToList();
        }

        return calculatedFeatures;
    }
}
