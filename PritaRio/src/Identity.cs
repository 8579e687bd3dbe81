/// <summary>
/// Pairs an int value with a read-only byte tag. Equality, the operators, hashing and ToString use
/// only the value, so Identity(5, 1) equals Identity(5, 2).
/// </summary>
internal struct Identity
{
    private int value;

    private readonly byte tag;

    public Identity(int value, byte tag)
    {
        // Only the value can change after construction; the tag is fixed here.
        SetValue(value);
        this.tag = tag;
    }

    public readonly int GetValue()
    {
        return value;
    }

    public void SetValue(int value)
    {
        this.value = value;
    }

    public readonly byte GetTag()
    {
        return tag;
    }

    public override bool Equals(object other)
    {
        // Any object that isn't an Identity, including null, compares unequal.
        if (other is Identity)
        {
            Identity identity = (Identity)other;
            return IsEqualTo(identity);
        }
        return false;
    }

    public bool IsEqualTo(Identity other)
    {
        return other.GetValue() == GetValue();
    }

    public static bool operator ==(Identity left, Identity right)
    {
        return left.IsEqualTo(right);
    }

    public static bool operator !=(Identity left, Identity right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        // Hashing the value alone keeps equal identities with different tags in the same hash
        // bucket.
        return GetValue().GetHashCode();
    }

    public override string ToString()
    {
        return GetValue().ToString();
    }
}
