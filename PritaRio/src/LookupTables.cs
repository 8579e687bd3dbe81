/*
 * Holds three 256-entry byte lookup tables, one per color channel, and checks their count when it
 * is built; CreateIdentity builds a set that maps every byte to itself.
 */
using System;

internal sealed class LookupTables {
    private readonly byte[] blueLut;
    private readonly byte[] greenLut;
    private readonly byte[] redLut;

    public LookupTables(byte[] redLut, byte[] greenLut, byte[] blueLut) {
        if (redLut == null || greenLut == null || blueLut == null) {
            throw new ArgumentNullException("LUT arrays cannot be null");
        }

        if (redLut.Length != 256 || greenLut.Length != 256 || blueLut.Length != 256) {
            throw new ArgumentException("LUT arrays must have exactly 256 entries");
        }

        // The arrays are kept by reference, not copied, and the getters hand back those same
        // arrays, so a caller's changes show through here.
        this.redLut = redLut;
        this.greenLut = greenLut;
        this.blueLut = blueLut;
    }

    public byte[] GetFirstTable() => redLut;
    public byte[] GetSecondTable() => greenLut;
    public byte[] GetThirdTable() => blueLut;

    public static LookupTables CreateIdentity() {
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];

        for (int i = 0; i < 256; i++) {
            red[i] = (byte)i;
            green[i] = (byte)i;
            blue[i] = (byte)i;
        }

        return new LookupTables(red, green, blue);
    }
}
