/*
 * Checks for a newer release by loading a manifest through the injected loader. It looks up the
 * platform, then the channel within it, and compares that entry's version with the current one.
 * Every outcome is returned as a ReleaseInfo rather than thrown. Lookup misses and unparsable
 * versions report success with no update and a message. Exceptions, including missing inputs,
 * report failure carrying the exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

/// <summary>
/// Pairs a type name with a JSON payload that is kept undecoded; Type defaults to empty.
/// </summary>
internal sealed class MessageEnvelope
{
    public string Type { get; set; } = string.Empty;
    public JsonElement Data { get; set; }
}

internal sealed class UpdateChecker : ITokenFetcher
{
    private readonly Version currentVersion;
    private readonly string channel;
    private readonly string platform;
    private readonly ITokenLoader tokenLoader;
    public UpdateChecker(Version currentVersion, string channel, string platform, ITokenLoader tokenLoader)
    {
        this.channel = channel;
        this.platform = platform;
        this.currentVersion = currentVersion;
        // Only the loader is checked here; the other inputs are validated on each fetch.
        this.tokenLoader = tokenLoader ?? throw new ArgumentNullException(nameof(tokenLoader));
    }
    public async Task<ReleaseInfo> FetchToken(CancellationToken ct = default)
    {
        try
        {
            if (currentVersion == null || string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(platform))
            {
                // Caught below and turned into a failed ReleaseInfo.
                throw new ArgumentException();
            }
            
            ChannelManifest updatePage = await tokenLoader.LoadManifestAsync(ct);
            if (updatePage.Channels is null || !updatePage.Channels.TryGetValue(platform, out var platforms))
                return new ReleaseInfo(true, false, $"No Channel for Platform {platform}", currentVersion, null, null, null);

            if (platforms is null || !platforms.TryGetValue(channel, out var info))
                return new ReleaseInfo(true, false, $"No channel of type {channel} for platform {platform}", currentVersion, null, null, null);

            // Version.TryParse needs two to four numeric parts: "2.1" parses, but "2" and "v2.1"
            // do not.
            if (info?.Version == null || !Version.TryParse(info.Version, out var latestVersion) || latestVersion is null)
                return new ReleaseInfo(true, false, "Invalid Version Format", currentVersion, null, null, null);

            // Versions compare part by part, so 1.10.0 > 1.9.0. A missing part counts as lower, so
            // 1.2 < 1.2.0.
            bool hasNewUpdate = latestVersion > currentVersion;
            return new ReleaseInfo(true, hasNewUpdate, null, currentVersion, latestVersion, info.DownloadUrl, info.ReleaseNotesUrl);
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and is reported as a failure instead of being rethrown.
            return new ReleaseInfo(false, false, ex.Message, currentVersion, null, null, null);
        }
    }

    public static string? GetPlatformKey()
    {
        // Any other OS gives null, and FetchToken rejects a null platform.
        if (OperatingSystem.IsWindows()) { return "windows"; }
        if (OperatingSystem.IsMacOS()) { return "macos"; }
        if (OperatingSystem.IsLinux()) { return "linux"; }
        return null;
    }


}
