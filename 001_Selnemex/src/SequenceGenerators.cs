/// <summary>
/// Number sequences read by EmbeddedStrings while it opens its string table.
/// </summary>
internal static class SequenceGenerators
{
    /// <summary>
    /// Yields count values, each a linear-congruential step from Seed.
    /// </summary>
    internal sealed class TransformedSequence : IAsyncEnumerable2<int>
    {
        private readonly int count;

        public TransformedSequence(int count)
        {
            this.count = count;
        }

        public int Seed { get; set; }

        public IEnumeratorSource<int> GetEnumerator() => new Enumerator(count, Seed);

        public IResettable GetEnumeratorSource() => GetEnumerator();

        private sealed class Enumerator : IEnumeratorSource<int>
        {
            private readonly int count;
            private readonly int seed;
            private int index;
            private int value;

            public Enumerator(int count, int seed)
            {
                this.count = count;
                this.seed = seed;
                ResetValue();
            }

            /// <summary>
            /// Moves to the next value; false once count values have been read.
            /// </summary>
            public bool IsReset()
            {
                if (index >= count) return false;
                value = value * 1103515245 + 12345;
                index++;
                return true;
            }

            public int GetValue() => value;

            object IResettable.GetValue() => value;

            public void ResetValue()
            {
                index = 0;
                value = seed;
            }

            public void DisposeScope()
            {
            }
        }
    }
}
