/*
 * Serves packages from a repository listing stored as a JSON file and downloads their zips over
 * HTTP. The constructor reads the file once through Refresh, and Repo keeps that copy until
 * Refresh runs again. GetAll flattens every version of every package, checking the settings on
 * each call for pre-releases, and InstallPackage fetches a version's url with the provider's
 * headers into a temporary file and unpacks it. GetRepoList is a separate static path that fetches
 * a listing from the web and fills in a missing url and id.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers;

/// <summary>
/// A repository listing, read from its local copy in the data folder. Package zips are downloaded
/// from the urls the listing gives, with the repository's headers.
/// </summary>
public class VPMPackageProvider : IVRCPackageProvider
{
    /// <summary>
    /// One client for every instance; headers go on each request rather than on the client, so
    /// repositories keep their own.
    /// </summary>
    private static readonly HttpClient Http = new();

    public readonly string LocalPath;
    public readonly Dictionary<string, string> Headers;
    public VRCRepoList Repo { get; private set; } = new();

    public VPMPackageProvider(string localPath, Dictionary<string, string>? headers = null)
    {
        LocalPath = localPath;
        Headers = headers ?? new Dictionary<string, string>();
        Refresh();
    }

    /// <summary>
    /// Reads the local copy again; a missing or broken copy lists no packages.
    /// </summary>
    public void Refresh()
    {
        try
        {
            // A file holding the JSON literal null also gives an empty listing.
            Repo = File.Exists(LocalPath)
                ? JsonConvert.DeserializeObject<VRCRepoList>(File.ReadAllText(LocalPath)) ?? new VRCRepoList()
                : new VRCRepoList();
        }
        catch (JsonException e)
        {
            VRCLibLogger.LogWarning($"Could not read repository listing {LocalPath}: {e.Message}");
            Repo = new VRCRepoList();
        }
    }

    /// <summary>
    /// Every listed version, leaving out pre-releases unless the settings show them.
    /// </summary>
    public List<IVRCPackage> GetAll()
    {
        // Reads the settings file on each call; when it cannot be read, pre-releases stay hidden.
        var showPrerelease = Settings.Load()?.showPrereleasePackages ?? false;
        return Repo.packages.Values
            .SelectMany(p => p.versions.Values)
            .Where(m => showPrerelease || !IsPrerelease(m.version))
            .Cast<IVRCPackage>()
            .ToList();
    }

    /// <summary>
    /// Looks only at the listing's keys, so it ignores the pre-release filter that GetAll applies.
    /// </summary>
    public bool HasPackage(string id) => Repo.packages.ContainsKey(id);

    public async Task InstallPackage(VRCPackageManifest package, string targetFolder)
    {
        if (string.IsNullOrWhiteSpace(package.url))
            throw new InvalidOperationException($"Package {package.name}@{package.version} has no download url");
        // GetTempFileName creates an empty file; the finally block deletes it whether the download
        // and unpacking succeed or throw.
        var zipPath = Path.GetTempFileName();
        try
        {
            // Send throws on a non-success status, so an error page is never written as a zip.
            await File.WriteAllBytesAsync(zipPath, await (await Send(new Uri(package.url), Headers)).Content.ReadAsByteArrayAsync());
            Directory.CreateDirectory(targetFolder);
            // Existing files in the target are overwritten.
            ZipFile.ExtractToDirectory(zipPath, targetFolder, true);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Downloads and reads a listing; null when it cannot be had or is not one.
    /// </summary>
    public static async Task<VRCRepoList?> GetRepoList(Uri url, Dictionary<string, string>? headers)
    {
        try
        {
            var response = await Send(url, headers ?? new Dictionary<string, string>());
            var list = JsonConvert.DeserializeObject<VRCRepoList>(await response.Content.ReadAsStringAsync());
            // A reply is taken as a listing only when it has a packages map and a non-blank name.
            if (list?.packages == null || string.IsNullOrWhiteSpace(list.name)) return null;
            // A listing without its own url takes the one it was fetched from, and without an id
            // takes that url too, so a bare listing at U ends with url U and id U.
            if (string.IsNullOrWhiteSpace(list.url)) list.url = url.ToString();
            if (string.IsNullOrWhiteSpace(list.id)) list.id = list.url;
            return list;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogWarning($"Could not load repository listing {url}: {e.Message}");
            return null;
        }
    }

    private static async Task<HttpResponseMessage> Send(Uri url, Dictionary<string, string> headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var header in headers)
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>
    /// Parses loosely: 1.0.0-beta.1 counts as a pre-release and 1.0.0 does not, while a version
    /// that fails to parse is treated as a release and stays listed.
    /// </summary>
    private static bool IsPrerelease(string version) =>
        SemanticVersioning.Version.TryParse(version, true, out var parsed) && parsed.IsPreRelease;
}
