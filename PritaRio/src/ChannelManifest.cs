/// <summary>
/// Holds an update manifest: a nullable version number, a signature string that starts empty, and a
/// two-level map from string keys to string-keyed UpdateInfo entries. Each value is a plain get/set
/// property with no validation.
/// </summary>
internal sealed class ChannelManifest {
    private int? manifestVersion;
    private string signature = string.Empty;
    /// <summary>
    /// Starts as an empty map, so readers see no entries rather than null until the setter replaces
    /// it.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, UpdateInfo>> channels = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, UpdateInfo>>();
    public string Signature {
        get
        {
            return signature;
        }
        set
        {
            signature = value;
        }
    }

    public int? ManifestVersion
    {
        get
        {
            return manifestVersion;
        }
        set
        {
            manifestVersion = value;
        }
    }

    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, UpdateInfo>> Channels
    {
        get
        {
            return channels;
        }
        set
        {
            channels = value;
        }
    }
}
