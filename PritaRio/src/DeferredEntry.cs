/*
 * Holds a name, an asynchronous factory that yields an object, and an enabled flag, with value
 * equality over all three fields. Equals, the == and != operators, and GetHashCode all compare the
 * same fields, so equal entries always hash alike. Clone and Deconstruct copy the same three
 * fields. ToString writes each field between embedded text fragments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

internal sealed class DeferredEntry : IEquatable<DeferredEntry>
{
    private string _name;
    private Func<Task<object>> _factory;
    private bool _isEnabled;

    public DeferredEntry(string name, Func<Task<object>> factory, bool isEnabled = false)
    {
        _name = name;
        _factory = factory;
        _isEnabled = isEnabled;
    }

    private DeferredEntry(DeferredEntry original)
    {
        _name = original._name;
        _factory = original._factory;
        _isEnabled = original._isEnabled;
    }

    /// <summary>
    /// Checked first in Equals and mixed first into the hash; since the class is sealed, it is the
    /// same for every instance.
    /// </summary>
    private Type EqualityContract => typeof(DeferredEntry);

    public string GetName()
    {
        return _name;
    }

    public void SetName(string name)
    {
        _name = name;
    }

    public Func<Task<object>> Factory
    {
        get => _factory;
        // The factory can only be set during object initialization, while the name and flag stay
        // mutable through setters; changing either alters equality and the hash.
        init => _factory = value;
    }

    public bool IsEnabled()
    {
        return _isEnabled;
    }

    public void SetEnabled(bool isEnabled)
    {
        _isEnabled = isEnabled;
    }

    public override string ToString()
    {
        StringBuilder builder = new(EmbeddedStrings.Lookup(-628534096));
        builder.Append(EmbeddedStrings.Lookup(-628535539));
        // AppendFields always returns true, so a space always comes before the closing brace.
        if (AppendFields(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool AppendFields(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if
        // formatting recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(EmbeddedStrings.Lookup(-628534103));
        builder.Append((object)GetName());
        builder.Append(EmbeddedStrings.Lookup(-628534053));
        // Appends the delegate's own text, not the result of invoking it.
        builder.Append((object)Factory);
        builder.Append(EmbeddedStrings.Lookup(-628534069));
        builder.Append(IsEnabled().ToString());
        return true;
    }

    public static bool operator !=(DeferredEntry? left, DeferredEntry? right)
    {
        return !(left == right);
    }

    public static bool operator ==(DeferredEntry? left, DeferredEntry? right)
    {
        // The reference check lets two nulls compare equal; a null left side with a non-null right
        // side gives false.
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
            + EqualityComparer<string>.Default.GetHashCode(_name)) * -1521134295
            + EqualityComparer<Func<Task<object>>>.Default.GetHashCode(_factory)) * -1521134295
            + EqualityComparer<bool>.Default.GetHashCode(_isEnabled);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as DeferredEntry);
    }

    public bool Equals(DeferredEntry? other)
    {
        // Factories match only when the delegates are equal (same method and target), not when
        // they produce equal results.
        return ReferenceEquals(this, other)
            || (other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<string>.Default.Equals(_name, other._name)
                && EqualityComparer<Func<Task<object>>>.Default.Equals(_factory, other._factory)
                && EqualityComparer<bool>.Default.Equals(_isEnabled, other._isEnabled));
    }

    /// <summary>
    /// The copy shares the same factory delegate.
    /// </summary>
    public DeferredEntry Clone()
    {
        return new DeferredEntry(this);
    }

    public void Deconstruct(out string name, out Func<Task<object>> factory, out bool isEnabled)
    {
        name = GetName();
        factory = Factory;
        isEnabled = IsEnabled();
    }
}
