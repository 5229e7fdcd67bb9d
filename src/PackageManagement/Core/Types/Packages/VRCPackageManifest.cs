using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Packages;

/// <summary>
/// A package's package.json, as it stands in a package folder or in a repository listing.
/// </summary>
public class VRCPackageManifest : IVRCPackage
{
    public string name = "";
    public string displayName = "";
    public string version = "";
    public string description = "";
    public string? unity;
    /// <summary>
    /// Where a listed package's zip is downloaded from.
    /// </summary>
    public string? url;
    /// <summary>
    /// Package id to the version range it needs.
    /// </summary>
    public Dictionary<string, string> vpmDependencies = new();
    /// <summary>
    /// Folders, relative to the project, that older loose copies of this package stood in; the key is
    /// the path and the value the folder's asset guid.
    /// </summary>
    public Dictionary<string, string>? legacyFolders;
    /// <summary>
    /// Ids of older packages that this one replaces.
    /// </summary>
    public List<string>? legacyPackages;

    /// <summary>
    /// The folder the manifest was read from, for packages on disk.
    /// </summary>
    [JsonIgnore] public string? LocalPath;

    [JsonIgnore] public string Id => name;
    [JsonIgnore] public string Version => version;
    [JsonIgnore] public string DisplayName => displayName;
    [JsonIgnore] public string Description => description;
    [JsonIgnore] public Dictionary<string, string> Dependencies => vpmDependencies;

    public static VRCPackageManifest? Read(string packageFolder)
    {
        var file = Path.Combine(packageFolder, "package.json");
        if (!File.Exists(file)) return null;
        try
        {
            var manifest = JsonConvert.DeserializeObject<VRCPackageManifest>(File.ReadAllText(file));
            if (manifest == null) return null;
            manifest.vpmDependencies ??= new Dictionary<string, string>();
            manifest.LocalPath = packageFolder;
            return manifest;
        }
        catch (JsonException e)
        {
            VRCLibLogger.LogWarning($"Could not read {file}: {e.Message}");
            return null;
        }
    }
}
