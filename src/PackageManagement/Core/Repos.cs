/*
 * Builds the package providers from two fixed listing files plus whatever the settings name. It
 * adds or removes user repositories by changing both the settings and a local copy of the listing.
 * User and All reload the settings on every access. AddRepo waits synchronously for the download.
 */
using Newtonsoft.Json;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core;

/// <summary>
/// The package sources: the official and curated listings, whose local copies lie in the Repos folder of the
/// data folder, and the user's repositories and package folders kept in settings.
/// </summary>
public static class Repos
{
    public static readonly string ReposFolder = Path.Combine(VCC.DataPath, "Repos");

    public static IVRCPackageProvider Official { get; } = new VPMPackageProvider(Path.Combine(ReposFolder, "official.json"));
    public static IVRCPackageProvider Curated { get; } = new VPMPackageProvider(Path.Combine(ReposFolder, "curated.json"));

    public static IEnumerable<IVRCPackageProvider> User
    {
        get
        {
            var settings = Settings.Load();
            // With no settings, All holds only the official and curated providers.
            if (settings == null) return Enumerable.Empty<IVRCPackageProvider>();
            // ToList builds the providers once per access instead of on every enumeration.
            return settings.userRepos
                .Select(r => (IVRCPackageProvider)new VPMPackageProvider(r.localPath, r.headers))
                .Concat(settings.userPackageFolders.Select(f => new LocalFolderPackageProvider(f)))
                .ToList();
        }
    }

    /// <summary>
    /// The order matters: GetRepo takes the first match, so for a shared id Official comes before
    /// Curated, and Curated before any user repository.
    /// </summary>
    public static IEnumerable<IVRCPackageProvider> All => new[] { Official, Curated }.Concat(User);

    /// <summary>
    /// Downloads the listing at <paramref name="url"/>, keeps a copy of it and adds it to the user's
    /// repositories; false when it cannot be loaded or is already added.
    /// </summary>
    public static bool AddRepo(Uri url, Dictionary<string, string>? headers)
    {
        headers ??= new Dictionary<string, string>();
        // This blocks the calling thread until the listing has downloaded. null means it could not
        // be loaded.
        var list = VPMPackageProvider.GetRepoList(url, headers).GetAwaiter().GetResult();
        if (list == null) return false;
        var settings = Settings.Load();
        if (settings == null) return false;
        // A duplicate is caught by the stored URL string or by the listing id in any source,
        // including the official and curated listings.
        if (UserRepoExists(url) || GetRepo(list.id) != null)
        {
            VRCLibLogger.LogWarning($"Repository {list.id} at {url} is already added");
            return false;
        }

        Directory.CreateDirectory(ReposFolder);
        // Every character other than letters, digits, '.' and '-' becomes '_'. So
        // "com.example.repo" stays as "com.example.repo.json", and "my repo/x" becomes
        // "my_repo_x.json".
        var fileName = string.Concat(list.id.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_')) + ".json";
        var localPath = Path.Combine(ReposFolder, fileName);
        File.WriteAllText(localPath, JsonConvert.SerializeObject(list, Formatting.Indented));
        settings.userRepos.Add(new Settings.UserRepo
        {
            id = list.id,
            name = list.name,
            url = url.ToString(),
            localPath = localPath,
            headers = headers
        });
        settings.Save();
        VRCLibLogger.LogInfo($"Added repository {list.name} ({list.id}) from {url}");
        return true;
    }

    public static bool RemoveRepo(string id)
    {
        var settings = Settings.Load();
        // Missing settings and an unknown id both take the branch below.
        var repo = settings?.userRepos.FirstOrDefault(r => r.id == id);
        if (repo == null)
        {
            VRCLibLogger.LogWarning("No user repository has the id " + id);
            return false;
        }

        settings!.userRepos.Remove(repo);
        settings.Save();
        // The local copy is deleted only after the settings no longer refer to it.
        if (File.Exists(repo.localPath)) File.Delete(repo.localPath);
        return true;
    }

    public static VPMPackageProvider? GetRepo(string id) =>
        All.OfType<VPMPackageProvider>().FirstOrDefault(p => p.Repo.id == id);

    /// <summary>
    /// This compares the stored string with url.ToString(), the same form AddRepo saves, so
    /// differently spelled URLs count as different repositories.
    /// </summary>
    public static bool UserRepoExists(Uri url) =>
        Settings.Load()?.userRepos.Any(r => r.url == url.ToString()) ?? false;
}
