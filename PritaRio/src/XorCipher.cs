/*
 * XORs data with a repeating key into a new array. Applying it again with the same key restores
 * the input.
 */
using System;

internal sealed class XorCipher
{
    public byte[] Apply(byte[] data, byte[] key)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Empty data returns before the key is checked, so a null key is accepted then.
        if (data.Length == 0)
        {
            return [];
        }

        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (key.Length == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        byte[] result = new byte[data.Length];

        for (int index = 0; index < data.Length; index++)
        {
            // The key wraps: with a 3-byte key, data byte 5 uses key[2].
            result[index] = (byte)(data[index] ^ key[index % key.Length]);
        }

        return result;
    }
}
