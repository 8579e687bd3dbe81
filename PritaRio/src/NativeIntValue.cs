/*
 * Stores a native-sized unsigned integer as a ValueBase with code 20, the same code AssignFrom
 * maps back to this class. Clone copies both the number and the flags. AssignFrom first takes the
 * source's flags, then picks a conversion by the source's kind code and returns this instance, so
 * calls can chain.
 */
using System;

internal sealed class NativeIntValue : ValueBase
{
    private nuint nativeValue;

    public NativeIntValue()
        : base(20)
    {
    }

    public nuint GetNativeValue()
    {
        return nativeValue;
    }

    public void SetNativeValue(nuint value)
    {
        nativeValue = value;
    }

    public override ValueBase Clone()
    {
        NativeIntValue copy = new NativeIntValue();
        copy.SetNativeValue(nativeValue);
        copy.SetFlags(GetFlags());
        return copy;
    }

    public override object GetBoxedValue()
    {
        return GetNativeValue();
    }

    public override void SetBoxedValue(object value)
    {
        // Unboxing needs a boxed nuint exactly; a boxed value of any other type throws
        // InvalidCastException.
        SetNativeValue((nuint)value);
    }

    public override ValueBase AssignFrom(ValueBase source)
    {
        // Flags are copied before the kind is checked, so they are overwritten even when the
        // switch throws for an unsupported kind.
        SetFlags(source.GetFlags());
        switch (source.GetValueKind())
        {
            case 1:
                // Conversions through ulong narrow unchecked to nuint, so in a 32-bit process only
                // the low 32 bits are kept.
                SetNativeValue((nuint)(ulong)((ByteNode)source).GetValue());
                break;
            case 3:
                SetNativeValue((nuint)((LongNode)source).GetValue());
                break;
            case 7:
                SetNativeValue((nuint)((WordNode)source).GetValue());
                break;
            case 8:
                SetNativeValue((nuint)(ulong)((ShortNode)source).GetValue());
                break;
            case 12:
                // Going through uint makes the result at most 4294967295, with its upper bits zero
                // in a 64-bit process.
                SetNativeValue((nuint)(uint)((IntNode)source).GetValue());
                break;
            case 13:
                SetNativeValue((nuint)(ulong)((UlongNode)source).GetValue());
                break;
            case 14:
                SetNativeValue((nuint)((SizeNode)source).GetValue());
                break;
            case 16:
                SetNativeValue((nuint)(uint)((UintNode)source).GetValue());
                break;
            case 19:
                // Convert.ToUInt64 throws for negative or unconvertible values, and the nuint
                // constructor throws if the result doesn't fit in a 32-bit process.
                SetNativeValue(new nuint(Convert.ToUInt64(((ConvertibleNode)source).GetValue())));
                break;
            case 20:
                SetNativeValue(((NativeIntValue)source).GetNativeValue());
                break;
            case 22:
                SetNativeValue((nuint)(ulong)((ScalarNode)source).GetValue());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
