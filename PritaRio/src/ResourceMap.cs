/// <summary>
/// When the type is first used, sets PrimaryKey and SecondaryKey from the embedded string table and
/// maps each to another looked-up string. The map is a read-only dictionary, and GetKeyMap returns
/// that same object on every call.
/// </summary>
internal static class ResourceMap
{
    public static string PrimaryKey;
    public static string SecondaryKey;
    static readonly System.Collections.ObjectModel.ReadOnlyDictionary<string, string> keyMap;

    static ResourceMap()
    {
        PrimaryKey = EmbeddedStrings.Lookup(-628548873);
        SecondaryKey = EmbeddedStrings.Lookup(-628548870);
        keyMap = new System.Collections.Generic.Dictionary<string, string>
        {
            [PrimaryKey] = EmbeddedStrings.Lookup(-628548882),
            [SecondaryKey] = EmbeddedStrings.Lookup(-628549094)
        }.AsReadOnly<string, string>();
    }


    public static System.Collections.ObjectModel.ReadOnlyDictionary<string, string> GetKeyMap() => keyMap;
}
