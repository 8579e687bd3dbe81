using System;
using System.Diagnostics;
using System.Threading.Tasks;

/// <summary>
/// Opens an address with the system's default handler.
/// </summary>
internal sealed class UriLauncher : IUriChecker
{
    /// <summary>
    /// The confirm flag is never read. The result is always true, because startInfo is never null,
    /// even when Start opens nothing.
    /// </summary>
    public Task<bool> CheckUriAsync(Uri uri, bool confirm = false)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true
        };
        Process.Start(startInfo);
        return Task.FromResult(startInfo != null);
    }
}
