/*
 * Sorts image files into groups of similar frames in one greedy pass, then scores and orders each
 * group. Each file is compared only with the first member, the key, of every existing group and
 * joins the best-scoring group at or above the threshold, or else starts a new group. A second
 * pass rescores members against their key and sorts each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

internal sealed class SimilarFileGrouper : IImageStitcher
{
    private readonly IDistanceCalculator _distanceCalculator;
    private readonly double _threshold;

    public SimilarFileGrouper(IDistanceCalculator distanceCalculator, double threshold)
    {
        // The threshold may range from 0 to 100 with both ends allowed.
        if (threshold < 0 || threshold > 100)
        {
            throw new ArgumentOutOfRangeException(EmbeddedStrings.Lookup(-628535302));
        }

        _distanceCalculator = distanceCalculator;
        _threshold = threshold;
    }

    public async Task<List<List<ScaleContext>>> StitchAsync(IReadOnlyList<IStorageFile> files, IProgress<Metrics> progress = null, CancellationToken cancellationToken = default)
    {
        int total = files.Count;
        if (total == 0)
        {
            return new List<List<ScaleContext>>();
        }

        List<FrameSnapshot> frames = files.Select(file => new FrameSnapshot(file)).ToList();
        var groups = new List<(FrameSnapshot Key, List<FrameSnapshot> Members)>();
        int processed = 0;

        foreach (FrameSnapshot frame in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();

            (FrameSnapshot Key, List<FrameSnapshot> Members)? bestGroup = null;
            // Because this starts at 0 and the comparison is strict, a score of exactly 0 never
            // joins a group, even with a threshold of 0; among equal best scores the earliest
            // group wins.
            double bestScore = 0;

            foreach (var group in groups)
            {
                double score = await _distanceCalculator.CalculateDistance(group.Key, frame, cancellationToken);
                if (score >= _threshold && score > bestScore)
                {
                    bestScore = score;
                    bestGroup = group;
                }
            }

            if (!bestGroup.HasValue)
            {
                groups.Add((frame, new List<FrameSnapshot> { frame }));
            }
            else
            {
                bestGroup.Value.Members.Add(frame);
            }

            processed++;
            // Percent done after each frame: for example, 3 of 4 files gives 75.
            progress?.Report(new Metrics(processed, total, (double)processed / total * 100));
        }

        var result = new List<List<ScaleContext>>();
        foreach (var (key, members) in groups)
        {
            var scored = new List<ScaleContext>();
            foreach (FrameSnapshot member in members)
            {
                // The key is not compared with itself and instead gets the score 100, while every
                // other member is scored against the key again.
                double score = ReferenceEquals(member, key)
                    ? 100
                    : await _distanceCalculator.CalculateDistance(key, member, cancellationToken);
                scored.Add(new ScaleContext(member, score));
            }

            // Sorted by GetScale, highest first; the groups keep the order in which they were
            // created.
            scored.Sort((a, b) => b.GetScale().CompareTo(a.GetScale()));
            result.Add(scored);
        }

        return result;
    }
}
