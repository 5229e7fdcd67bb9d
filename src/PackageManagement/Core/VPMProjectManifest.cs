/*
 * Reads and writes a project's vpm-manifest.json, which holds two maps keyed by package id:
 * dependencies, the versions asked for, and locked, the versions installed with their own
 * dependency ranges. Load never returns null, since a missing file, a JSON null or missing maps
 * all give empty maps, so callers can index straight in. DeleteLegacyPackageFolders reads the
 * package.json of each locked package from the Packages folder and removes the legacy folders it
 * names.
 */
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core;

/// <summary>
/// A project's Packages/vpm-manifest.json: the packages asked for, and every package installed with the
/// version it stands at and what it depends on.
/// </summary>
public class VPMProjectManifest
{
    public class Dependency
    {
        public string version = "";
    }

    public class LockedDependency
    {
        public string version = "";
        public Dictionary<string, string> dependencies = new();
    }

    public Dictionary<string, Dependency> dependencies = new();
    public Dictionary<string, LockedDependency> locked = new();

    public static string PathIn(string projectPath) => Path.Combine(projectPath, "Packages", "vpm-manifest.json");

    /// <summary>
    /// Unlike Settings.Load, malformed JSON is not caught here, so a JsonException reaches the
    /// caller.
    /// </summary>
    public static VPMProjectManifest Load(string projectPath)
    {
        var file = PathIn(projectPath);
        if (!File.Exists(file)) return new VPMProjectManifest();
        var manifest = JsonConvert.DeserializeObject<VPMProjectManifest>(File.ReadAllText(file)) ?? new VPMProjectManifest();
        manifest.dependencies ??= new Dictionary<string, Dependency>();
        manifest.locked ??= new Dictionary<string, LockedDependency>();
        return manifest;
    }

    public void Save(string projectPath)
    {
        // Creates Packages first so a project without it can still be saved.
        Directory.CreateDirectory(Path.Combine(projectPath, "Packages"));
        File.WriteAllText(PathIn(projectPath), JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    /// <summary>
    /// Deletes the loose folders (and their .meta files) that the project's installed packages replace.
    /// </summary>
    public static void DeleteLegacyPackageFolders(string projectPath)
    {
        foreach (var id in Load(projectPath).locked.Keys)
        {
            var package = VRCPackageManifest.Read(Path.Combine(projectPath, "Packages", id));
            // A locked id whose folder is gone, or whose package.json cannot be read, is skipped.
            if (package?.legacyFolders == null) continue;
            foreach (var legacyFolder in package.legacyFolders.Keys)
            {
                // Keys may use backslashes; turning them into forward slashes lets them resolve on
                // systems that do not accept backslash separators.
                var folder = Path.Combine(projectPath, legacyFolder.Replace('\\', '/'));
                if (!Directory.Exists(folder)) continue;
                VRCLibLogger.LogInfo($"Deleting legacy folder {legacyFolder}, replaced by {id}");
                Directory.Delete(folder, true);
                // Unity keeps a .meta file beside each asset folder, and it is removed along with
                // the folder.
                if (File.Exists(folder + ".meta")) File.Delete(folder + ".meta");
            }
        }
    }
}
