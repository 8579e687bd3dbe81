using System.Threading.Tasks;

namespace Selnemex.Settings;

/// <summary>
/// Reads and writes user settings by key.
/// </summary>
internal interface ISettingsService
{
    /// <summary>
    /// The stored value for key, or fallback when none is stored or it cannot be read as T.
    /// </summary>
    Task<T> ReadEffectiveSettingValueOrFallbackAsync<T>(string key, string? scope = null, T fallback = default!);

    /// <summary>
    /// Stores value under key; true once it is written.
    /// </summary>
    Task<bool> WriteSettingAsync<T>(string key, string? scope = null, string? profile = null, T value = default!);
}
