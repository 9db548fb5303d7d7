using System.Net.Http.Json;
using System.Security.Cryptography;
using MyRGB.Cloud;

namespace MyRGB.App.Services;

/// <summary>A release newer than this one.</summary>
public sealed record UpdateInfo(Version Version, string? InstallerSha256, Uri ReleaseUrl, string InstallerName, Uri InstallerUrl);

/// <summary>
/// The release feed: a JSON document {version, notes, installer, sha256} at a URL set by
/// MYRGB_UPDATE_FEED or at build time (UpdateFeed assembly metadata of MyRGB.Cloud, read as
/// CloudConfig reads its own). No feed is configured by default, and then no update is looked for.
/// </summary>
public sealed class UpdateFeed(Uri feed, HttpClient? http = null)
{
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

    private sealed record Release(string Version, string Notes, string Installer, string? Sha256);

    public static UpdateFeed? Load()
    {
        var url = Environment.GetEnvironmentVariable("MYRGB_UPDATE_FEED") ?? CloudConfig.BuildValue("UpdateFeed");
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? new UpdateFeed(uri) : null;
    }

    public async Task<UpdateInfo?> FindUpdateAsync(Version current, CancellationToken ct)
    {
        var release = await _http.GetFromJsonAsync<Release>(feed, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct);
        if (release is null || !Version.TryParse(release.Version, out var version) || version <= current) return null;
        var installer = new Uri(feed, release.Installer);
        return new UpdateInfo(version, release.Sha256, new Uri(feed, release.Notes), Path.GetFileName(installer.LocalPath), installer);
    }

    /// <summary>Downloads the installer and checks it against the published checksum.</summary>
    public async Task DownloadAsync(UpdateInfo update, string path, IProgress<double> progress, CancellationToken ct)
    {
        using var reply = await _http.GetAsync(update.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        reply.EnsureSuccessStatusCode();
        var total = reply.Content.Headers.ContentLength ?? 0;
        await using (var source = await reply.Content.ReadAsStreamAsync(ct))
        await using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress.Report((double)done / total);
            }
        }
        await using var check = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(check, ct));
        if (!hash.Equals(update.InstallerSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException("The downloaded installer doesn't match the published checksum, so it was deleted. Try again later.");
        }
    }
}
