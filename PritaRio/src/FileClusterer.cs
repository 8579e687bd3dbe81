/*
 * Groups image files into clusters of likely related images and stitches each cluster. It wraps
 * every file in a FrameSnapshot and awaits a parallel pass over all of them. It then files each
 * one into buckets keyed by slices of its perceptual hash and, optionally, by a hash of its colour
 * signature. Files that share any bucket are linked, and breadth-first search turns the links into
 * connected components. Each component is then processed concurrently, and the results are
 * collected under a lock, so the order of the groups follows completion order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

/// <summary>
/// Splits the given files into clusters by shared hash buckets and hands every
/// cluster of more than one file to the inner stitcher.
/// </summary>
internal sealed class FileClusterer : IImageStitcher {
	private readonly ImageSimilarityService similarityService;
	private readonly IImageStitcher innerStitcher;
	private readonly int hashBits;
	private readonly int bandCount;
	private readonly bool useContentHash;

	/// <summary>
	/// Out-of-range settings are clamped rather than rejected. For example, hashBits 20 becomes 16
	/// and bandCount 0 becomes 1.
	/// </summary>
	public FileClusterer(ImageSimilarityService similarityService, IImageStitcher innerStitcher, int hashBits = 12, int bandCount = 2, bool useContentHash = true) {
		this.similarityService = similarityService;
		this.innerStitcher = innerStitcher;
		this.hashBits = Math.Clamp(hashBits, 1, 16);
		this.bandCount = Math.Clamp(bandCount, 1, 3);
		this.useContentHash = useContentHash;
	}

	public async Task<List<List<ScaleContext>>> StitchAsync(
		IReadOnlyList<IStorageFile> files,
		IProgress<Metrics>? progress = null,
		CancellationToken cancellationToken = default) {
		var entries = files.Select(file => new FrameSnapshot(file)).ToList();
		// ToDictionary throws if files holds the same file twice, as judged by the file's
		// equality.
		var entryByFile = entries.ToDictionary(entry => entry.File);

		// The whole pass finishes before any hash is read below. Cancelling the token makes this
		// await throw.
		await Parallel.ForEachAsync(entries, cancellationToken, ProcessEntryAsync);

		var bands = new List<Dictionary<int, List<IStorageFile>>>();
		for (int band = 0; band < bandCount; band++) {
			bands.Add(new Dictionary<int, List<IStorageFile>>());
		}
		var contentBuckets = useContentHash ? new Dictionary<int, List<IStorageFile>>() : null;
		// With hashBits 12, the mask is 0xFFF, which keeps 12 bits.
		ulong mask = (1UL << hashBits) - 1UL;

		foreach (var entry in entries) {
			ulong hash = entry.GetPerceptualHash().Value;
			if (bandCount >= 1) {
				// Band 0 keys on the top hashBits bits. With 12, that is hash >> 52, bits 52 to
				// 63.
				AddToBucket(bands[0], (int)(hash >> (64 - hashBits)), entry.File);
			}
			if (bandCount >= 2) {
				// Band 1 keys on the bits that end at bit 31. With 12, the shift is 20 and the key
				// is bits 20 to 31.
				int shift = 32 - hashBits;
				AddToBucket(bands[1], (int)((shift >= 0 ? hash >> shift : hash << -shift) & mask), entry.File);
			}
			if (bandCount >= 3) {
				AddToBucket(bands[2], (int)(hash & mask), entry.File);
			}
			if (contentBuckets != null) {
				// The content key is the top hashBits bits of the byte hash, so it is at most 16
				// bits and fits in an int.
				AddToBucket(contentBuckets, (int)(HashBytes(entry.GetColorSignature()) >> (64 - hashBits)), entry.File);
			}
		}

		// An undirected adjacency map. Files that share no bucket with another file get no entry.
		var neighbors = new Dictionary<IStorageFile, HashSet<IStorageFile>>();
		foreach (var band in bands) {
			LinkBucket(band);
		}
		if (contentBuckets != null) {
			LinkBucket(contentBuckets);
		}

		// Connected components via BFS on the link graph.
		var clusters = new List<List<IStorageFile>>();
		var visited = new HashSet<IStorageFile>();
		// Looping over files rather than the link map keeps clusters in input order and turns
		// every unlinked file into a one-file cluster.
		foreach (var file in files) {
			if (visited.Contains(file)) {
				continue;
			}
			var queue = new Queue<IStorageFile>();
			var cluster = new List<IStorageFile>();
			queue.Enqueue(file);
			visited.Add(file);
			while (queue.Count > 0) {
				var current = queue.Dequeue();
				cluster.Add(current);
				if (neighbors.TryGetValue(current, out var linked)) {
					foreach (var next in linked) {
						// visited.Add returns false for a file already seen, so each file is
						// queued only once.
						if (visited.Add(next)) {
							queue.Enqueue(next);
						}
					}
				}
			}
			clusters.Add(cluster);
		}

		var groups = new List<List<ScaleContext>>();
		// ProcessBucketAsync runs concurrently, so every write to groups goes through this lock.
		var gate = new object();
		await Parallel.ForEachAsync(clusters, cancellationToken, ProcessBucketAsync);
		return groups;

		async ValueTask ProcessEntryAsync(FrameSnapshot entry, CancellationToken token) {
			// The entry is passed as both arguments and the result is discarded.
			await similarityService.CalculateDistance(entry, entry, token);
		}

		void Link(IStorageFile first, IStorageFile second) {
			if (!neighbors.TryGetValue(first, out var firstLinks)) {
				neighbors[first] = firstLinks = new HashSet<IStorageFile>();
			}
			if (!neighbors.TryGetValue(second, out var secondLinks)) {
				neighbors[second] = secondLinks = new HashSet<IStorageFile>();
			}
			firstLinks.Add(second);
			secondLinks.Add(first);
		}

		void LinkBucket(Dictionary<int, List<IStorageFile>> buckets) {
			foreach (var bucket in buckets.Values) {
				// Every pair in a bucket is linked, so n files give n(n-1)/2 links. For example, 4
				// files give 6 links.
				if (bucket.Count > 1) {
					for (int i = 0; i < bucket.Count; i++) {
						for (int j = i + 1; j < bucket.Count; j++) {
							Link(bucket[i], bucket[j]);
						}
					}
				}
			}
		}

		async ValueTask ProcessBucketAsync(List<IStorageFile> bucket, CancellationToken token) {
			if (bucket.Count == 1) {
				// A lone file skips the inner stitcher and becomes its own group with a
				// ScaleContext of 100.
				var single = entryByFile[bucket[0]];
				lock (gate) {
					groups.Add(new List<ScaleContext> { new ScaleContext(single, 100d) });
				}
				return;
			}
			var stitched = await innerStitcher.StitchAsync(bucket, progress, token);
			lock (gate) {
				groups.AddRange(stitched);
			}
		}
	}

	private static void AddToBucket(Dictionary<int, List<IStorageFile>> buckets, int key, IStorageFile file) {
		if (!buckets.TryGetValue(key, out var bucket)) {
			bucket = new List<IStorageFile>();
			buckets[key] = bucket;
		}
		// A file is added to a given bucket at most once. Contains is a linear scan of the bucket.
		if (!bucket.Contains(file)) {
			bucket.Add(file);
		}
	}

	private static ulong HashBytes(byte[] data) {
		ulong hash = 146527UL;
		foreach (byte value in data) {
			// Multiplies by the 64-bit FNV prime and then XORs in each byte. An empty array
			// returns the seed 146527.
			hash = hash * 1099511628211UL ^ value;
		}
		return hash;
	}
}
