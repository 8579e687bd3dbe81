/*
 * Groups storage files into clusters of similar images. StitchAsync wraps each file in a
 * FrameSnapshot and fills a symmetric score matrix through GetDistanceAsync, which caches each
 * unordered pair. It then walks the pairs from highest score down, uniting every pair at or above
 * the threshold in a union-find structure. Each resulting set becomes a list of ScaleContext, each
 * carrying that frame's best score to another member. Scores act as similarity: 100 means
 * identical, and higher scores merge first.
 */
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SimilarityClusterer : IImageStitcher // Simplified O(N^2) clustering.
{
    private readonly IDistanceCalculator _distanceCalculator;
    private readonly double _threshold;
    private readonly Dictionary<(FrameSnapshot, FrameSnapshot), double> _distanceCache = [];

    public SimilarityClusterer(IDistanceCalculator distanceCalculator, double threshold)
    {
        // The threshold is on the same 0–100 scale as the scores it is compared with.
        if (threshold < 0 || threshold > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold), "Threshold must be 0..100.");
        }

        _distanceCalculator = distanceCalculator;
        _threshold = threshold;
    }

    public async Task<List<List<ScaleContext>>> StitchAsync(IReadOnlyList<IStorageFile> files,
        IProgress<Metrics>? progress = null, CancellationToken cancellationToken = default)
    {
        // 1. Initialization
        int count = files.Count;
        if (count == 0)
        {
            return [];
        }

        List<FrameSnapshot> frames = [.. from file in files select new FrameSnapshot(file)];

        double[,] matrix = new double[count, count];
        // The total includes the diagonal. Four files give 10 progress steps, of which 6 are real
        // comparisons.
        int total = count * (count + 1) / 2;
        int completed = 0;

        for (int i = 0; i < count; i++)
        {
            for (int j = i; j < count; j++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double distance;
                if (i == j)
                {
                    // A frame is scored 100 against itself without calling the calculator.
                    distance = 100d;
                }
                else
                {
                    distance = await GetDistanceAsync(frames[i], frames[j], cancellationToken);
                }

                // Both halves of the matrix are written, so later lookups can use either index
                // order.
                matrix[i, j] = matrix[j, i] = distance;
                completed = Interlocked.Increment(ref completed);
                progress?.Report(new Metrics(completed, total, (double)completed / total * 100d));
            }
        }

        // 2. Pairwise Comparison
        List<(int, int, double)> pairs = [];
        for (int i = 0; i < count; i++)
        {
            for (int j = i + 1; j < count; j++)
            {
                pairs.Add((i, j, matrix[i, j]));
            }
        }

        // 3. Filter and Merge High-Similarity Pairs
        pairs.Sort((left, right) => right.Item3.CompareTo(left.Item3));

        DisjointSet sets = new(count); // Union-Find

        foreach (var (i, j, similarity) in pairs)
        {
            // Because the list is sorted descending, the first pair below the threshold means
            // every later pair is below it too. The negated comparison also stops on a NaN score.
            if (!(similarity >= _threshold))
            {
                break;
            }

            sets.Union(i, j); // Merge the sets that i and j belong to.
        }

        // Collect Clusters
        Dictionary<int, List<int>> groups = [];
        for (int i = 0; i < count; i++)
        {
            int root = sets.Find(i);
            if (!groups.ContainsKey(root))
            {
                groups[root] = [];
            }

            groups[root].Add(i);
        }

        List<List<ScaleContext>> clusters = [];

        foreach (var group in groups.Values)
        {
            List<ScaleContext> current = [];
            foreach (int idx in group)
            {
                double accuracy = 100.0;
                if (group.Count > 1)
                {
                    // Each member's accuracy is its highest score to any other member of its
                    // cluster. A singleton keeps 100.
                    accuracy = group.Where(k => k != idx).Max(k => matrix[idx, k]);
                }

                current.Add(new ScaleContext(frames[idx], accuracy));
            }

            // Sort by Accuracy
            current.Sort((left, right) => right.GetScale().CompareTo(left.GetScale()));
            clusters.Add(current);
        }

        return clusters;
    }

    private async Task<double> GetDistanceAsync(FrameSnapshot first, FrameSnapshot second, CancellationToken cancellationToken)
    {
        var key = CreateKey(first, second);

        if (_distanceCache.TryGetValue(key, out double cached))
        {
            return cached;
        }

        double distance = await _distanceCalculator.CalculateDistance(first, second, cancellationToken);

        // Force 100.00 (identical) to 99.99 if dimensions differ.
        if (distance == 100.00)
        {
            var firstSize = first.GetPixelSize();
            var secondSize = second.GetPixelSize();
            if (firstSize != secondSize)
            {
                distance = 99.99;
            }
        }

        _distanceCache[key] = distance;
        return distance;
    }
    private static (FrameSnapshot, FrameSnapshot) CreateKey(FrameSnapshot first, FrameSnapshot second)
    {
        // Ordering by hash code makes (a, b) and (b, a) produce the same key. With equal hash
        // codes, the pair comes back as (second, first).
        if (first.GetHashCode() < second.GetHashCode())
        {
            return (first, second);
        }

        return (second, first);
    }

    /// <summary>
    /// Union-find over indices 0..size−1, with path compression in Find and union by rank in Union.
    /// </summary>
    private sealed class DisjointSet
    {
        private readonly int[] _parent;
        private readonly int[] _rank;

        public DisjointSet(int size)
        {
            _parent = new int[size];
            _rank = new int[size];
            for (int i = 0; i < size; i++)
            {
                _parent[i] = i;
            }
        }

        public int Find(int item)
        {
            if (_parent[item] != item)
            {
                // Points each visited node straight at the root, so later Finds on that path take
                // one step.
                _parent[item] = Find(_parent[item]);
            }

            return _parent[item];
        }

        public void Union(int first, int second)
        {
            int firstRoot = Find(first);
            int secondRoot = Find(second);

            if (firstRoot != secondRoot)
            {
                // The shallower tree hangs under the deeper one. Rank grows only when two trees of
                // equal rank join.
                if (_rank[firstRoot] < _rank[secondRoot])
                {
                    _parent[firstRoot] = secondRoot;
                }
                else if (_rank[firstRoot] > _rank[secondRoot])
                {
                    _parent[secondRoot] = firstRoot;
                }
                else
                {
                    _parent[secondRoot] = firstRoot;
                    _rank[firstRoot]++;
                }
            }
        }
    }
}
