/// <summary>
/// Record-style type without data members. Equality depends only on EqualityContract, so any two
/// non-null instances are equal and share one hash code. ToString builds its text from two
/// looked-up strings and a closing brace; because PrintMembers returns false, no member text or
/// space is added.
/// </summary>
internal sealed class ValueRecord : IEquatable<ValueRecord> {
    public ValueRecord() { }
    protected ValueRecord(ValueRecord original) { }
    protected bool PrintMembers(System.Text.StringBuilder builder) => false;
    protected Type EqualityContract() => typeof(ValueRecord);

    public override string ToString() {
        var builder = new System.Text.StringBuilder(EmbeddedStrings.Lookup(-628538156));
        builder.Append(EmbeddedStrings.Lookup(-628535539));
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    public static bool operator !=(ValueRecord? a, ValueRecord? other) => !(a == other);
    /// <summary>
    /// The reference check comes first, so two nulls are equal without calling Equals. A null left
    /// side with a non-null right side gives null from ?., which is not true, so the result is
    /// false.
    /// </summary>
    public static bool operator ==(ValueRecord? a, ValueRecord? other) => (object?)a == (object?)other || ((object?)a)?.Equals(other) == true;

    public override int GetHashCode() => System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(EqualityContract());
    public override bool Equals(object? obj) => Equals(obj as ValueRecord);
    public bool Equals(ValueRecord? other) => (object)this == (object?)other || ((object?)other != null && EqualityContract() == other.EqualityContract());
    public ValueRecord Clone() => new ValueRecord(this);
}
