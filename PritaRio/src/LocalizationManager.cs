/*
 * Serves translated strings by key from a JSON dictionary resource, with formatting helpers and
 * change notification for data binding. Static fields hold the resource and backup locations and a
 * shared default instance. The indexer, Format and GetOrDefault each call Load until a load
 * succeeds. Load reads the resource through ResourceLoader, fills Translations, marks the instance
 * initialized and raises PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;

internal sealed class LocalizationManager : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private static string resourceFolder = EmbeddedStrings.Lookup(-628531233);

    private static string resourceFile = EmbeddedStrings.Lookup(-628531211);

    private static string backupFolder = EmbeddedStrings.Lookup(-628531232);

    /// <summary>
    /// Uses the same lookup id as resourceFile, so both names start out equal.
    /// </summary>
    private static string backupFile = EmbeddedStrings.Lookup(-628531211);

    /// <summary>
    /// Creating the shared instance loads nothing; its first lookup triggers Load.
    /// </summary>
    private static LocalizationManager defaultInstance = new();

    // Current Language
    public string? Language { get; private set; }
    private bool _initialized;

    protected Dictionary<string, string>? Translations { get; set; }

    public LocalizationManager()
    {
        // Constructor bodies run after field initializers, so these assignments replace the
        // initial values. Single throws unless exactly one default member is a property; the
        // class's one indexer fills that role.
        _indexerPropertyName = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<PropertyInfo>(typeof(LocalizationManager).GetDefaultMembers())).Name;
        _languageChangedPropertyName = _indexerPropertyName + EmbeddedStrings.Lookup(-628547268);
    }

    private readonly string _indexerPropertyName = EmbeddedStrings.Lookup(-628531289);
    private readonly string _languageChangedPropertyName = EmbeddedStrings.Lookup(-628531286);

    public static string GetResourceFolder()
    {
        return resourceFolder;
    }

    public static void SetResourceFolder(string folder)
    {
        resourceFolder = folder;
    }

    public static string GetResourceFile()
    {
        return resourceFile;
    }

    public static void SetResourceFile(string file)
    {
        resourceFile = file;
    }

    public static string GetBackupFolder()
    {
        return backupFolder;
    }

    public static void SetBackupFolder(string folder)
    {
        backupFolder = folder;
    }

    public static string GetBackupFile()
    {
        return backupFile;
    }

    public static void SetBackupFile(string file)
    {
        backupFile = file;
    }

    public static LocalizationManager GetDefaultInstance()
    {
        return defaultInstance;
    }

    public static void SetDefaultInstance(LocalizationManager instance)
    {
        defaultInstance = instance;
    }

    public string this[string key]
    {
        get
        {
            // A failed Load leaves _initialized false, so every later access tries loading again.
            if (!_initialized)
            {
                Load();
            }

            if (Translations != null && Translations.TryGetValue(key, out var value))
            {
                return value.Replace(EmbeddedStrings.Lookup(-628531430), EmbeddedStrings.Lookup(-628548397));
            }
            // A missing key, or an absent dictionary, yields Language plus a separator plus the
            // key instead of throwing.
            return Language + EmbeddedStrings.Lookup(-628531453) + key;
        }
    }

    public string Format(string key, params object[] p)
    {
        if (!_initialized)
        {
            Load();
        }

        if (string.IsNullOrEmpty(key))
        {
            return Language + EmbeddedStrings.Lookup(-628531453) + key;
        }

        if (Translations?.ContainsKey(key) ?? false)
        {
            // string.Format throws FormatException if the stored pattern uses a placeholder index
            // beyond p's length.
            return string.Format(Translations[key], p);
        }

        return Language + EmbeddedStrings.Lookup(-628531453) + key;
    }

    public string Translate(string key)
    {
        return this[key];
    }

    public string GetOrDefault(string key, string defaultValue)
    {
        if (!_initialized)
        {
            Load();
        }

        if (string.IsNullOrEmpty(key))
        {
            return defaultValue;
        }

        if (Translations?.ContainsKey(key) ?? false)
        {
            return Translations[key];
        }

        return defaultValue;
    }

    public string FormatPlural(string? key, string p, string? defaultFormatString)
    {
        if (string.IsNullOrEmpty(key))
        {
            // A null or empty key is returned as is, so a null key returns null.
            return key!;
        }
        // p goes in slot {0} and key in slot {1} of the format, which falls back to an embedded
        // pattern when none is given.
        return Format(defaultFormatString ?? EmbeddedStrings.Lookup(-628543994), [p, key]);
    }

    public void RaiseChanged()
    {
        // First the indexer items
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_indexerPropertyName));

        // Then the language change
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_languageChangedPropertyName));
    }

    public bool Load()
    {
        // If either the existence check or the read fails, the method returns false and leaves
        // Translations and Language unchanged.
        if (!ResourceLoader.GetInstance().Exists(GetResourceFolder(), GetResourceFile(), true, null))
        {
            return false;
        }

        string cached = ResourceLoader.GetInstance().Load(GetResourceFolder(), GetResourceFile(), true, null, null);
        if (string.IsNullOrEmpty(cached))
        {
            return false;
        }
        // JSON that deserializes to null becomes an empty dictionary; malformed JSON throws, which
        // leaves the instance uninitialized.
        Translations = JsonSerializer.Deserialize<Dictionary<string, string>>(cached) ?? [];
        // After a load, Language is null, so fallback strings start with the separator.
        Language = null;
        _initialized = true;
        // Listeners are notified only after the new state is in place.
        RaiseChanged();
        return true;
    }
}
