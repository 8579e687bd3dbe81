/// <summary>
/// Provides dictionary extensions.
/// </summary>
internal static class DictionaryExtensions
{
    /// <summary>
    /// A missing key calls the factory once and stores the result. An existing key never calls the
    /// factory.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, Func<TValue> pFactory)
    {
        if (pDictionary.TryGetValue(pKey, out var value))
        {
            return value;
        }

        var newValue = pFactory();
        pDictionary.Add(pKey, newValue);

        return newValue;
    }

    //
    // Summary:
    //     Returns the value for a given key from the System.Collections.Generic.IDictionary<TKey,TValue>.
    //     If the given key is not in the dictionary, the default value is returned.
    //
    // Parameters:
    //   dictionary:
    //     The System.Collections.Generic.IDictionary`2 to attempt to get the value from.
    //
    //   key:
    //     The key of the value to get.
    //
    // Type parameters:
    //   TKey:
    //     The type of the keys in the System.Collections.Generic.IDictionary`2.
    //
    //   TValue:
    //     The type of the values in the System.Collections.Generic.IDictionary`2.
    //
    // Returns:
    //     The value for the given key, or the default value if the key is not found.
    public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> pDictionary, TKey pKey)
    {
        // With a reference or nullable TValue, a stored default and an absent key give the same
        // result.
        if (pDictionary.TryGetValue(pKey, out var value))
        {
            return value;
        }

        return default(TValue);
    }

    //
    // Summary:
    //     Returns the value for a given key from the System.Collections.Generic.IDictionary<TKey,TValue>.
    //     If the given key is not in the dictionary, the default value is returned.
    //
    // Parameters:
    //   dictionary:
    //     The System.Collections.Generic.IDictionary`2 to attempt to get the value from.
    //
    //   key:
    //     The key of the value to get.
    //
    // Type parameters:
    //   TKey:
    //     The type of the keys in the System.Collections.Generic.IDictionary`2.
    //
    //   TValue:
    //     The type of the values in the System.Collections.Generic.IDictionary`2.
    //
    // Returns:
    //     The value for the given key, or the default value if the key is not found.
    public static TValue GetValueOr<TKey, TValue>(this IDictionary<TKey, TValue> pDictionary, TKey pKey, TValue pDefaultValue)
    {
        if (pDictionary.TryGetValue(pKey, out var value))
        {
            return value;
        }

        return pDefaultValue;
    }
}
