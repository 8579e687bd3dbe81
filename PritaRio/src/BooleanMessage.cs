/*
 * Carries one mutable boolean as a message, readable directly or through an out parameter.
 */
using System.Text;

internal sealed record BooleanMessage {
    bool _value;

    public BooleanMessage(bool value) {
        _value = value;
    }
    public bool GetValue() {
        return _value;
    }
    public void SetValue(bool value) {
        _value = value;
    }
    public void GetValueOut(out bool value) {
        value = GetValue();
    }
    /// <summary>
    /// Replaces the record's generated member printing, so ToString shows Value = True or Value =
    /// False.
    /// </summary>
    private bool PrintMembers(StringBuilder builder) {
        builder.Append("Value = ");
        builder.Append(GetValue().ToString());
        return true;
    }
}
