using System.Text;

/// <summary>
/// Has no members of its own, so ToString prints only the looked-up type prefix and the braces. Any
/// two instances compare equal.
/// </summary>
sealed record TypeIdentity
{
    public override string ToString()
    {
        var builder = new StringBuilder(EmbeddedStrings.Lookup(-628538218));
        builder.Append(EmbeddedStrings.Lookup(-628535539));
        if (AppendMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected bool AppendMembers(StringBuilder builder)
    {
        // Returning false keeps ToString from adding a space inside the empty braces.
        return false;
    }

    public TypeIdentity CloneValue()
    {
        return new TypeIdentity(this);
    }
}
