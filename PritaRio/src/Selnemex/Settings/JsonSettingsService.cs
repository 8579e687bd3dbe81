using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Selnemex.Settings;

/// <summary>
/// Keeps the settings in one JSON file in the user's configuration folder; a scope, when given,
/// prefixes the key. Its awaits do not return to the caller's context, so a caller may also block
/// on a read.
/// </summary>
internal sealed class JsonSettingsService : ISettingsService
{
    private readonly string path;
    private readonly SemaphoreSlim gate = new(1, 1);
    // NaN and the infinities are written and read as named literals, so an unset window size
    // does not stop the settings beside it from being saved.
    private static readonly JsonSerializerOptions Options = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    public JsonSettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PritaRio", "settings.json"))
    {
    }

    public JsonSettingsService(string path)
    {
        this.path = path;
    }

    public async Task<T> ReadEffectiveSettingValueOrFallbackAsync<T>(string key, string? scope = null, T fallback = default!)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var node = (await LoadAsync().ConfigureAwait(false))[FullKey(key, scope)];
            return node is null ? fallback : node.Deserialize<T>(Options) ?? fallback;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return fallback;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<bool> WriteSettingAsync<T>(string key, string? scope = null, string? profile = null, T value = default!)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = await LoadAsync().ConfigureAwait(false);
            settings[FullKey(key, scope)] = JsonSerializer.SerializeToNode(value, Options);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private static string FullKey(string key, string? scope) => scope is null ? key : scope + "." + key;

    private async Task<JsonObject> LoadAsync()
    {
        if (!File.Exists(path)) return new JsonObject();
        try
        {
            return JsonNode.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false)) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
