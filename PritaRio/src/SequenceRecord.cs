/*
 * Holds a sequence split into leading items, a center item, trailing items and extra items, with
 * record equality over all four. The leading items live in a private field reached through get and
 * set methods. Unlike the init-only members, they can therefore change after construction. Member
 * printing and deconstruction both read them through the getter.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal sealed record SequenceRecord<T>
{
    private IReadOnlyList<T> leadingItems;

    public SequenceRecord(IReadOnlyList<T> leadingItems, T center, IReadOnlyList<T> trailing, IReadOnlyList<T> extra)
    {
        this.leadingItems = leadingItems;
        Center = center;
        Trailing = trailing;
        Extra = extra;
    }

    public IReadOnlyList<T> GetLeadingItems()
    {
        return leadingItems;
    }

    public void SetLeadingItems(IReadOnlyList<T> items)
    {
        leadingItems = items;
    }

    public T Center { get; init; }

    public IReadOnlyList<T> Trailing { get; init; }

    public IReadOnlyList<T> Extra { get; init; }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws instead of overflowing the stack when printing deeply nested records.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(EmbeddedStrings.Lookup(-628532466));
        // Each list is appended as an object, so the output shows the list's own ToString text
        // rather than its elements.
        builder.Append((object)GetLeadingItems());
        builder.Append(EmbeddedStrings.Lookup(-628532419));
        builder.Append((object)Center);
        builder.Append(EmbeddedStrings.Lookup(-628532396));
        builder.Append((object)Trailing);
        builder.Append(EmbeddedStrings.Lookup(-628532404));
        builder.Append((object)Extra);
        return true;
    }

    public void Deconstruct(out IReadOnlyList<T> leading, out T center, out IReadOnlyList<T> trailing, out IReadOnlyList<T> extra)
    {
        leading = GetLeadingItems();
        center = Center;
        trailing = Trailing;
        extra = Extra;
    }
}
