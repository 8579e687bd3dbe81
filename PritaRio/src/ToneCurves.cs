/*
 * Builds 256-entry byte lookup tables for red, green and blue, each indexed by an input level
 * 0–255 and holding the output level. Each builder that takes a parameter first clamps it to a
 * fixed range, computes every entry in float math, clamps the result to 0–255 and truncates it to
 * a byte. Most curves write one value to all three channels. The tint and sepia builders shift the
 * channels by different offsets, and the tints leave green unchanged.
 */
using System;

internal static class ToneCurves
{
    public static LookupTables Identity() => LookupTables.CreateIdentity();

    public static LookupTables Gamma(float gamma)
    {
        // The lower bound keeps 1/gamma finite. Gamma 2 gives exponent 0.5, so input 64 maps to
        // sqrt(64/255)·255 ≈ 127.75, which truncates to 127.
        gamma = Math.Clamp(gamma, 0.01f, 10f);
        var exponent = 1f / gamma;
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var value = (byte)Math.Clamp(MathF.Pow(i / 255f, exponent) * 255f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Brightness(float offset)
    {
        // Offset 40 maps input 230 to 270, which clamps to 255; negative offsets push dark levels
        // to 0.
        offset = Math.Clamp(offset, -255f, 255f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var value = (byte)Math.Clamp(i + offset, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Contrast(float factor)
    {
        // Scales the distance from 128: factor 2 maps 100 to 72 and 200 to 272, which clamps to
        // 255; factor 0 maps every input to 128.
        factor = Math.Clamp(factor, 0f, 5f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var value = (byte)Math.Clamp((i - 128f) * factor + 128f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Flatten(float amount)
    {
        // Moves each level linearly toward 0.5. Amount 1 maps every input to 127, and amount 0.5
        // maps 0 to 63.
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var level = i / 255f;
            var value = (byte)Math.Clamp((level + (0.5f - level) * amount) * 255f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Highlights(float amount)
    {
        // Multiplies each level by 1 + amount/2. At amount 1, input 128 becomes 192, and any input
        // from 171 up clips to 255.
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var level = i / 255f;
            var value = (byte)Math.Clamp((level + level * amount * 0.5f) * 255f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Shadows(float amount)
    {
        // Adds amount·level·(1−level), which is zero at 0 and 255 and largest mid-range; amount 1
        // maps 128 to about 191.
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            var level = i / 255f;
            var value = (byte)Math.Clamp((level - (level - 1f) * amount * level) * 255f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables WarmTint(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            // At full amount, red rises and blue falls by 20 levels, clipping at the ends.
            red[i] = (byte)Math.Clamp(i + amount * 20f, 0f, 255f);
            green[i] = (byte)i;
            blue[i] = (byte)Math.Clamp(i - amount * 20f, 0f, 255f);
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables CoolTint(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            // This is the same shift as WarmTint with the signs swapped between red and blue.
            red[i] = (byte)Math.Clamp(i - amount * 20f, 0f, 255f);
            green[i] = (byte)i;
            blue[i] = (byte)Math.Clamp(i + amount * 20f, 0f, 255f);
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Sepia(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            // Amount 0.5 maps input 100 to red 115, green 105 and blue 90.
            red[i] = (byte)Math.Clamp(i + amount * 30f, 0f, 255f);
            green[i] = (byte)Math.Clamp(i + amount * 10f, 0f, 255f);
            blue[i] = (byte)Math.Clamp(i - amount * 20f, 0f, 255f);
        }
        return new LookupTables(red, green, blue);
    }

    public static LookupTables Fade(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        var red = new byte[256];
        var green = new byte[256];
        var blue = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            // Compresses the range by 1−0.3·amount and lifts it by 0.1·amount, then flattens
            // around 0.5 by 1−0.4·amount. Amount 1 maps 0 to 66 and 255 to 173.
            var lifted = i / 255f * (1f - amount * 0.3f) + amount * 0.1f;
            var value = (byte)Math.Clamp(((lifted - 0.5f) * (1f - amount * 0.4f) + 0.5f) * 255f, 0f, 255f);
            red[i] = green[i] = blue[i] = value;
        }
        return new LookupTables(red, green, blue);
    }
}
