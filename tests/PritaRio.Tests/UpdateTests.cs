/*
 * Tests the update check end to end, along with the version comparison and the manifest signature.
 * The end-to-end theory signs manifests with a fresh RSA key and serves them from an
 * `HttpListener` on loopback. It writes the manifest address and public key into the settings, and
 * lets a newly built update service check once. The single report is then caught as an
 * `ExportOptions` message on the default messenger. The other tests call `UpdateChecker` with a
 * fixed manifest and exercise the signer and verifier directly on canonicalised JSON.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DryIoc;
using Selnemex.Settings;
using Selnemex.VersionManifest;
using Xunit;

/// <summary>
/// The update check against a signed manifest served on 127.0.0.1, the version comparison and the
/// signature check.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// The "same" manifest offers exactly this version, so it counts as no update.
    /// </summary>
    private static readonly Version Current = typeof(AppBootstrapper).Assembly.GetName().Version!;

    /// <summary>
    /// Builds `channels.linux.stable` holding the offered version and a download address.
    /// </summary>
    private static string Manifest(string version) =>
        new JsonObject
        {
            ["manifestVersion"] = 1,
            ["channels"] = new JsonObject { ["linux"] = new JsonObject { ["stable"] = new JsonObject { ["version"] = version, ["downloadUrl"] = "http://127.0.0.1/download" } } },
        }.ToJsonString();

    /// <summary>
    /// Port 0 lets the OS choose a free port; the probe is stopped so that the `HttpListener` can
    /// bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [AvaloniaTheory]
    [InlineData("new", "Information", "2.0.0.0")]
    [InlineData("same", "Success", null)]
    [InlineData("tampered", "Error", "Signature mismatch.")]
    [InlineData("unreachable", "Error", null)]
    public async Task Check_now_reports_the_manifest_result(string manifest, string kind, string? detail)
    {
        using var rsa = RSA.Create(2048);
        var signer = new VersionManifestSigner(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)));
        var served = new Dictionary<string, string>
        {
            ["/new"] = signer.SignManifest(Manifest("2.0.0.0")),
            ["/same"] = signer.SignManifest(Manifest(Current.ToString())),
            ["/tampered"] = signer.SignManifest(Manifest(Current.ToString())).Replace(Current.ToString(), "2.0.0.0"),
        };
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves each request with the body stored under its path until the listener stops
        // listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(served[context.Request.Url!.AbsolutePath]);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var settings = ShellApplication.GetContainer().Resolve<ISettingsService>();
        // For "unreachable", a second probed port is used; the listener already holds the first
        // port, so nothing answers on the second.
        await settings.WriteSettingAsync(MessageStrings.UpdateManifestUrlKey(), value: $"http://127.0.0.1:{(manifest == "unreachable" ? FreePort() : port)}/{manifest}");
        await settings.WriteSettingAsync(MessageStrings.UpdatePublicKeyKey(), value: rsa.ToXmlString(false));
        var reports = new List<ExportOptions>();
        var recipient = new object();
        // The recipient object is held by a local, because the messenger keeps only a weak
        // reference to it.
        WeakReferenceMessenger.Default.Register<ExportOptions>(recipient, (_, m) => reports.Add(m));

        // A new start reads the manifest address and key from the settings.
        var licensing = new AppBootstrapper().UpdateService();
        await licensing.CheckForUpdatesAsync(true, true);

        WeakReferenceMessenger.Default.UnregisterAll(recipient);
        WeakReferenceMessenger.Default.UnregisterAll(licensing);
        var report = Assert.Single(reports);
        // The level is compared by name; for a new version the tag carries the offered version,
        // and for a tampered manifest it carries the verifier's error.
        Assert.Equal(kind, report.GetLevel().ToString());
        if (detail != null)
            Assert.Equal(detail, report.Tag);
    }

    private sealed class FixedManifest(string version) : ITokenLoader
    {
        public Task<ChannelManifest> LoadManifestAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new ChannelManifest { Channels = new() { ["linux"] = new() { ["stable"] = new UpdateInfo { Version = version } } } });
    }

    [Theory]
    [InlineData("1.0.0.1", true, null)]
    [InlineData("0.9.9.9", false, null)]
    [InlineData("latest", false, "Invalid Version Format")]
    public async Task Only_a_strictly_newer_version_is_an_update(string offered, bool isNewer, string? error)
    {
        var release = await new UpdateChecker(new Version(1, 0, 0, 0), "stable", "linux", new FixedManifest(offered)).FetchToken();

        Assert.Equal(isNewer, release.GetIsDefault());
        Assert.Equal(error, release.GetName());
    }

    [Fact]
    public void Signature_covers_the_canonical_content_only()
    {
        using var rsa = RSA.Create(2048);
        var signer = new VersionManifestSigner(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)));
        // Signing adds a "signature" property to the JSON, which is read back below.
        var signed = signer.SignManifest("{\"b\":1.0,\"a\":{\"y\":\"v\",\"x\":[1,2]}}");
        var verifier = new VersionManifestVerifier(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
        var signature = JsonNode.Parse(signed)!["signature"]!.ToString();

        // Key order and spacing do not change the canonical text.
        Assert.True(verifier.Verify($"{{ \"a\": {{\"x\":[1,2], \"y\":\"v\"}}, \"signature\":\"{signature}\", \"b\":1.0 }}", out var manifest, out var error));
        Assert.NotNull(manifest);
        Assert.Null(error);

        // Changing a single value breaks verification and leaves the parsed manifest null.
        Assert.False(verifier.Verify(signed.Replace("\"v\"", "\"w\""), out manifest, out error));
        Assert.Equal("Signature mismatch.", error);
        Assert.Null(manifest);

        // Every digit is signed, also beyond double precision.
        var large = signer.SignManifest("{\"n\":12345678901234567890}");
        Assert.True(verifier.Verify(large, out _, out _));
        Assert.False(verifier.Verify(large.Replace("12345678901234567890", "12345678901234567891"), out _, out error));

        // Without a "signature" property, verification fails before any key is used.
        Assert.False(verifier.Verify("{\"b\":1,\"a\":{\"y\":\"v\",\"x\":[1,2]}}", out _, out error));
        Assert.Equal("Missing signature.", error);

        using var other = RSA.Create(2048);
        // A different key pair rejects a manifest that the original public key accepts.
        Assert.False(new VersionManifestVerifier(Encoding.UTF8.GetBytes(other.ToXmlString(false))).Verify(signed, out _, out error));
        Assert.Equal("Signature mismatch.", error);
    }
}
