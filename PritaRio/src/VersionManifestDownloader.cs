/*
 * Downloads a version manifest over HTTP, checks its signature with the given key bytes and turns
 * it into a ChannelManifest. The constructor builds one HttpClient with fixed headers that every
 * LoadManifestAsync call reuses. LoadManifestAsync fetches the text and passes it to
 * DeserializeSigned, which throws unless verification succeeds. GetPlatformId maps the current
 * operating system to a short identifier.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Selnemex.VersionManifest;

internal sealed class VersionManifestDownloader : ITokenLoader
{
    private readonly byte[] _publicKeySubstance;
    private readonly string? _updateSource;
    private readonly HttpClient _httpClient;

    public VersionManifestDownloader(string updateSource, byte[] publicKeySubstance, string userAgentName, Version userAgentVersion, string? userAgentUrl = null, string? userAgentOs = null, string? userAgentFramework = null)
    {
        _publicKeySubstance = publicKeySubstance;
        _updateSource = updateSource;
        // Pooled connections are dropped after one minute and cookies are not kept; true makes
        // disposing the client also dispose this handler.
        _httpClient = new HttpClient(new SocketsHttpHandler()
        {
            AllowAutoRedirect = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            UseCookies = false,
        }, true);

        // Sent with every request, asking caches for responses no older than 60 seconds.
        _httpClient.DefaultRequestHeaders.Add("Cache-Control", "max-age=60");
        _httpClient.DefaultRequestHeaders.UserAgent.Clear();

        // Each optional part adds one User-Agent entry; for example, name "App" and version 1.2.3
        // give "App/1.2.3", followed by parenthesised URL and OS-plus-runtime entries.
        if (userAgentVersion is not null)
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(userAgentName, userAgentVersion.ToString()));

        if (!string.IsNullOrEmpty(userAgentUrl))
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"(+{userAgentUrl})"));

        if (!string.IsNullOrEmpty(userAgentOs))
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({userAgentOs}; {RuntimeInformation.FrameworkDescription})"));

        if (!string.IsNullOrEmpty(userAgentFramework))
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Framework", userAgentFramework));
    }

    public async Task<ChannelManifest> LoadManifestAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_updateSource))
            throw new ApplicationException("Update source is invalid or has not been defined.");

        if (_publicKeySubstance is null || _publicKeySubstance.Length <= 0)
            throw new ApplicationException("Public key substance has not been defined.");

        var response = await _httpClient.GetAsync(_updateSource, cancellationToken);
        // A non-success status code throws here, before the body is read.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return DeserializeSigned(json);
    }

    private ChannelManifest DeserializeSigned(string json)
    {
        if (_publicKeySubstance is null || _publicKeySubstance.Length == 0)
            throw new ApplicationException("Public key substance has not been defined.");

        // A failed check throws with the verifier's message, or "Invalid signature." when there is
        // none.
        if(!new VersionManifestVerifier(_publicKeySubstance).Verify(json, out var obj, out var error))
        {
            throw new Exception(error ?? "Invalid signature.");
        }

        var data = json;
        // Maps PascalCase property names to camelCase JSON keys.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        return JsonSerializer.Deserialize<ChannelManifest>(data, options)
               ?? throw new Exception("Failed to deserialize manifest");
    }

    public static string? GetPlatformId()
    {
        // Checks run in this order and the first match wins; any other system returns null.
        if (OperatingSystem.IsWindows())
        {
            return "win-x64";
        }
        if(OperatingSystem.IsMacOS())
        {
            return "osx";
        }

        if(OperatingSystem.IsLinux())
        {
            return "linux";
        }

        return null;
    }
}
