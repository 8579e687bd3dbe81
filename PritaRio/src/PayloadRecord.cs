/// <summary>
/// Holds a byte array and a text label behind plain get and set methods, with no checks.
/// </summary>
internal sealed class PayloadRecord
{
    byte[] payload;
    string label;

    public byte[] GetPayload() => payload;
    public void SetPayload(byte[] value) => payload = value;
    public string GetLabel() => label;
    public void SetLabel(string value) => label = value;
}
