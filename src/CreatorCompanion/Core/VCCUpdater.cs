/*
 * Reads the update feed through one shared HttpClient, compares its version with the entry
 * assembly's as semantic versions, and streams the installer it names into the temp folder.
 * UpdateAvailable lets feed and parse errors reach its caller. DownloadUpdate logs them, and on
 * failure it never calls pathCallback.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using System.Reflection;
using SemVersion = SemanticVersioning.Version;
using VRC.PackageManagement;

namespace VRC.CreatorCompanion.Core;

/// <summary>
/// Compares the app's version with the newest one the update feed offers, and downloads its installer.
/// The feed is a JSON object {"version", "url"} at VCC_UPDATE_FEED (default: this machine, port 5480).
/// </summary>
public static class VCCUpdater
{
    public class UpdateInfo
    {
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "";
        public string LatestVersion { get; set; } = "";
    }

    class Feed
    {
        public string version { get; set; } = "";
        public string url { get; set; } = "";
    }

    public static string FeedUrl => Environment.GetEnvironmentVariable("VCC_UPDATE_FEED") is { Length: > 0 } url
        ? url
        : "http://localhost:5480/latest.json";

    static readonly HttpClient Client = new();

    public static string GetInstalledVersion() => Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3);

    /// <summary>
    /// A feed body of JSON null deserializes to null and is turned into an exception here.
    /// </summary>
    static async Task<Feed> GetFeed() =>
        await Client.GetFromJsonAsync<Feed>(FeedUrl) ?? throw new InvalidDataException("Empty update feed");

    public static async Task<UpdateInfo> UpdateAvailable()
    {
        var feed = await GetFeed();
        var current = GetInstalledVersion();
        return new UpdateInfo
        {
            CurrentVersion = current,
            LatestVersion = feed.version,
            UpdateAvailable = new SemVersion(feed.version, true) > new SemVersion(current, true)
        };
    }

    /// <summary>
    /// Downloads the installer the feed names, reporting progress; pathCallback gets the file's path once it is complete.
    /// </summary>
    public static async Task DownloadUpdate(ProgressChangedEventHandler progress, Action<string> pathCallback)
    {
        try
        {
            var feed = await GetFeed();
            // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks
            // below and progress can be reported as it comes.
            using var response = await Client.GetAsync(feed.url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length the total is 0, and then no progress is reported at all.
            var total = response.Content.Headers.ContentLength ?? 0;
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(feed.url).LocalPath));
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // For example, 40,960,000 of 81,920,000 bytes gives 50.
                    if (total > 0) progress(null, new ProgressChangedEventArgs((int)(done * 100 / total), null));
                }
            }

            // Both streams are closed by this point, so the file is complete before its mode
            // changes and before the callback runs.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            pathCallback(path);
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError("Could not download the update: " + e.Message);
        }
    }
}
