using Serilog;

internal sealed partial class LicenseViewModel
{
    /// <summary>
    /// Asks the update checker for the newest release and reports the result as a notification: a
    /// newer version always, with a button that opens its download address; "up to date" only when
    /// notifyUpToDate is set; a failed check only when notifyErrors is set.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool notifyUpToDate, bool notifyErrors)
    {
        var release = await environmentInfo.FetchToken(default);

        // Every failed check carries its message as the name; a completed one has none.
        if (release.GetName() is { } error)
        {
            Log.Error("Failed to check for a new version of the software: {Error}", error);
            if (notifyErrors)
            {
                appCache.WriteLog(LocalizationManager.GetDefaultInstance().GetOrDefault("update_checkFailed", null),
                    error, true, null, NotificationKind.Error, null);
            }
            return;
        }

        if (release.GetIsDefault())
        {
            var downloadUrl = release.GetDownloadUrl();
            var entries = string.IsNullOrEmpty(downloadUrl) ? null : new List<DeferredEntry>
            {
                new(LocalizationManager.GetDefaultInstance().GetOrDefault("update_download", null),
                    async () => await networkProbe.CheckUriAsync(new Uri(downloadUrl), false), true)
            };
            // A zero timeout keeps the notification until it is dismissed.
            appCache.WriteLog(LocalizationManager.GetDefaultInstance().GetOrDefault("update_newVersion", null),
                release.GetMaxVersion()?.ToString(), true, TimeSpan.Zero, NotificationKind.Information, entries);
        }
        else if (notifyUpToDate)
        {
            appCache.WriteLog(LocalizationManager.GetDefaultInstance().GetOrDefault("update_upToDate", null),
                release.GetMinVersion()?.ToString(), true, null, NotificationKind.Success, null);
        }
    }
}
