/*
 * Holds the settings of a colour keying step as plain fields behind getter and setter pairs. The
 * setters do no checks, and no setter changes another field, so nothing keeps a minimum at or
 * below its maximum. The four lookup tables are the only members without setters.
 */
using Avalonia.Media;

internal sealed class ColorKeyingSettings
{
    int minRed;
    int maxRed;
    int minGreen;
    int maxGreen;
    double tolerance;
    Color fillColor;
    /// <summary>
    /// Each lookup table has 256 entries, one for each byte value from 0 to 255. The arrays are
    /// readonly and never replaced, so an array taken from a getter stays this object's table, and
    /// writes through it change these settings.
    /// </summary>
    readonly int[] redLookup = new int[256];
    readonly int[] greenLookup = new int[256];
    readonly int[] alphaLookup = new int[256];
    readonly int[] blueLookup = new int[256];
    /// <summary>
    /// The byte maxima start at 0xFF and the byte minima at 0, so until a setter runs each byte
    /// range covers every value.
    /// </summary>
    byte maxBlue = 0xFF;
    byte maxAlpha = 0xFF;
    byte maxGreenByte = 0xFF;

    public int GetMinRed() => minRed;
    public void SetMinRed(int value) => minRed = value;
    public int GetMaxRed() => maxRed;
    public void SetMaxRed(int value) => maxRed = value;
    public int GetMinGreen() => minGreen;
    public void SetMinGreen(int value) => minGreen = value;
    public int GetMaxGreen() => maxGreen;
    public void SetMaxGreen(int value) => maxGreen = value;
    public double GetTolerance() => tolerance;
    public void SetTolerance(double value) => tolerance = value;
    public Color GetFillColor() => fillColor;
    public void SetFillColor(Color value) => fillColor = value;
    public int[] GetRedLookup() => redLookup;
    public int[] GetGreenLookup() => greenLookup;
    public int[] GetAlphaLookup() => alphaLookup;
    public int[] GetBlueLookup() => blueLookup;
    public byte GetMaxBlue() => maxBlue;
    public void SetMaxBlue(byte value) => maxBlue = value;
    public byte GetMaxAlpha() => maxAlpha;
    public void SetMaxAlpha(byte value) => maxAlpha = value;
    public byte GetMaxGreenByte() => maxGreenByte;
    public void SetMaxGreenByte(byte value) => maxGreenByte = value;
    byte minBlue;
    byte minAlpha;
    byte minGreenByte;
    public byte GetMinBlue() => minBlue;
    public void SetMinBlue(byte value) => minBlue = value;

    public byte GetMinAlpha() => minAlpha;
    public void SetMinAlpha(byte value) => minAlpha = value;

    public byte GetMinGreenByte() => minGreenByte;

    public void SetMinGreenByte(byte value) => minGreenByte = value;
    string name;
    public string Name
    {
        get => name;
        set => name = value;
    }
}
