/*
 * Walks nodes breadth-first from a source sequence, asynchronously fetching each node's children
 * and yielding those that pass an inclusion test. A FIFO queue of depth-tagged items drives the
 * walk, and growing included and visited lists go read-only to the include and stop callbacks.
 * Cancellation is checked before each node and each enqueued child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

internal static class AsyncTraversal
{
    // Async breadth-first walk over nodes whose children are discovered as the walk goes.
    public static async IAsyncEnumerable<T> TraverseAsync<T>(IEnumerable<T> source, Func<T, CancellationToken, Task<IEnumerable<T>>> childSelector, Func<SequenceRecord<T>, Task<bool>> includeWhen, Func<SequenceRecord<T>, Task<bool>> stopWhen, bool expandChildren, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Seeds enter at depth 0, and each child gets its parent's depth plus one.
        var queue = new Queue<(int Depth, T Item)>();
        foreach (var item in source)
        {
            queue.Enqueue((0, item));
        }

        var included = new List<T>();
        var visited = new List<T>();

        while (queue.Count != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (depth, current) = queue.Dequeue();

            var record = new SequenceRecord<T>(source.ToList().AsReadOnly(), current, included.AsReadOnly(), visited.AsReadOnly());
            // A null includeWhen includes every node.
            bool include = includeWhen == null || await includeWhen(record);

            if (include)
            {
                visited.Add(current);
                included.Add(current);
                yield return current;
            }
            else
            {
                visited.Add(current);
            }

            // Rebuilt so stopWhen sees the current node already in visited, and in included if it
            // passed.
            record = new SequenceRecord<T>(source.ToList().AsReadOnly(), current, included.AsReadOnly(), visited.AsReadOnly());
            if (stopWhen != null && await stopWhen(record))
            {
                // An included current node has already been yielded before the walk stops.
                yield break;
            }

            if (expandChildren && childSelector != null)
            {
                foreach (var child in await childSelector(current, cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    queue.Enqueue((depth + 1, child));
                }
            }
        }
    }
}
