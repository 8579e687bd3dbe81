/// <summary>
/// Position-dependent byte encoding of the stored bytes: each byte is masked with a value derived
/// from its index, so DecodeByte undoes EncodeByte at the same index.
/// </summary>
internal sealed partial class ByteList
{
    private static byte Mask(int index) => (byte)(index * 151 + 91);

    private static byte EncodeByte(byte value, int index) => (byte)(value ^ Mask(index));

    private static byte DecodeByte(byte value, int index) => (byte)(value ^ Mask(index));
}
