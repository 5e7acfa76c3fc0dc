using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GoldBox.Client.Updates;

/// <summary>How a check for a newer release ended.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>No release is newer than this build.</summary>
    UpToDate,

    /// <summary>A newer release has a download for this system.</summary>
    Available,

    /// <summary>A newer release is out, but without a download for this system.</summary>
    NoBuildForPlatform,
}

/// <summary>One release's download for this system.</summary>
/// <param name="Version">The release's three-part version.</param>
/// <param name="AssetName">The file name of the download.</param>
/// <param name="Notes">The release notes, in markdown.</param>
/// <param name="Download">Where the download is fetched from.</param>
public sealed record UpdateRelease(Version Version, string AssetName, string Notes, Uri Download);

/// <summary>A check's outcome, with the newest version and its download where there is one.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, Version? Latest, UpdateRelease? Release);

/// <summary>
/// Asks the releases server for its latest release (<c>GET {server}/releases/latest</c>, answered with
/// <c>{"tag_name": "v1.2.3", "body": "...", "assets": [{"name": "...", "browser_download_url": "..."}]}</c>)
/// and downloads the asset whose name carries this system's runtime identifier.
/// </summary>
public sealed class UpdateService(string server, Version current, string platform, HttpClient? http = null)
{
    readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The service for the running build: its version, its releases server and this system.</summary>
    public static UpdateService ForThisBuild() =>
        new(AppVersion.ReleasesServer, AppVersion.Number, RuntimeInformation.RuntimeIdentifier);

    /// <summary>Finds whether the latest release is newer than this build and has a download for this system.</summary>
    /// <exception cref="InvalidOperationException">No releases server is set, or its answer names no version.</exception>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        if (server.Length == 0)
            throw new InvalidOperationException("no releases server is set (GOLDBOX_RELEASES_URL)");
        using var answer = await _http.GetAsync(server + "/releases/latest", ct).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = json.RootElement;
        string tag = root.GetProperty("tag_name").GetString() ?? "";
        if (!Version.TryParse(tag.TrimStart('v', 'V'), out var latest))
            throw new InvalidOperationException($"the latest release has no version ({tag})");
        latest = new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build));
        var mine = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        if (latest <= mine) return new(UpdateCheckOutcome.UpToDate, latest, null);
        string notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
        if (root.TryGetProperty("assets", out var assets))
            foreach (var asset in assets.EnumerateArray())
            {
                string name = asset.GetProperty("name").GetString() ?? "";
                if (!name.Contains(platform, StringComparison.OrdinalIgnoreCase)) continue;
                var url = new Uri(asset.GetProperty("browser_download_url").GetString()!);
                return new(UpdateCheckOutcome.Available, latest, new UpdateRelease(latest, name, notes, url));
            }
        return new(UpdateCheckOutcome.NoBuildForPlatform, latest, null);
    }

    /// <summary>Downloads a release's file to <paramref name="path"/>, reporting the fraction done.</summary>
    public async Task DownloadAsync(UpdateRelease release, string path, IProgress<double> progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var answer = await _http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        long? length = answer.Content.Headers.ContentLength;
        await using var from = await answer.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var to = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        for (int n; (n = await from.ReadAsync(buffer).ConfigureAwait(false)) > 0;)
        {
            await to.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
            done += n;
            if (length is > 0) progress.Report(Math.Min(0.99, (double)done / length.Value));
        }
    }
}
