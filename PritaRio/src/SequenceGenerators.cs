/// <summary>
/// Number sequences read by EmbeddedStrings while it opens its string table.
/// </summary>
internal static class SequenceGenerators
{
    /// <summary>
    /// The generator belongs to the absent string table and is not written here, so the sequence
    /// yields no value.
    /// </summary>
    internal sealed class TransformedSequence : IAsyncEnumerable2<int>
    {
        public TransformedSequence(int count)
        {
        }

        public int Seed { get; set; }

        public IEnumeratorSource<int> GetEnumerator() => new Enumerator();

        public IResettable GetEnumeratorSource() => GetEnumerator();

        private sealed class Enumerator : IEnumeratorSource<int>
        {
            public bool IsReset() => false;

            public int GetValue() => 0;

            object IResettable.GetValue() => 0;

            public void ResetValue()
            {
            }

            public void DisposeScope()
            {
            }
        }
    }
}
