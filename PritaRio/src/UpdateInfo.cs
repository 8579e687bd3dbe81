/// <summary>
/// Holds a version, a download URL and a release-notes URL as strings, any of which may be null.
/// </summary>
internal sealed class UpdateInfo
{
	public string? Version { get; set; }
	public string? DownloadUrl { get; set; }
	public string? ReleaseNotesUrl { get; set; }
}
