/*
 * Finds project templates, reads their template.json manifests and makes new projects from them.
 * GetAllTemplates looks through the official and user template folders for subfolders that pass
 * the Unity project check, and the manifest readers turn each folder into a Manifest or null.
 * CreateProjectFromTemplate copies a template folder, drops its template.json from the copy, and
 * installs each dependency in the copy's vpm-manifest whose package folder the template does not
 * already carry.
 */
using Newtonsoft.Json;
using VRC.CreatorCompanion.Core;

namespace VRC.PackageManagement.Core;

/// <summary>
/// Project templates: Unity project folders with a template.json, the official ones copied from the app's
/// bundled Templates folder, the user's own in the Templates folder of the data folder.
/// </summary>
public static class Templates
{
    public class Manifest
    {
        public string name = "";
        public string displayName = "";
        public string version = "0.0.0";
        public string description = "";
    }

    private const string ManifestFileName = "template.json";

    public static readonly string OfficialTemplatePath = Path.Combine(VCC.DataPath, "OfficialTemplates");
    public static readonly string UserTemplatePath = Path.Combine(VCC.DataPath, "Templates");

    public static List<string> GetAllTemplates()
    {
        // Makes sure the user folder exists; the official folder is only filtered by
        // Directory.Exists, so when it is missing it adds no templates.
        Directory.CreateDirectory(UserTemplatePath);
        return new[] { OfficialTemplatePath, UserTemplatePath }
            .Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(Utilities.FolderIsUnityProject)
            .ToList();
    }

    public static Manifest? GetManifestInDir(string templatePath)
    {
        var file = Path.Combine(templatePath, ManifestFileName);
        // No template.json gives null, as does JSON that cannot be read, which is also logged as a
        // warning.
        if (!File.Exists(file)) return null;
        try
        {
            return JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(file));
        }
        catch (JsonException e)
        {
            VRCLibLogger.LogWarning($"Could not read template manifest {file}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Looks only in the official folder, by folder name.
    /// </summary>
    public static Manifest? GetManifestByName(string name) => GetManifestInDir(Path.Combine(OfficialTemplatePath, name));

    /// <summary>
    /// Keeps the input order and count, with null where a folder has no readable manifest.
    /// </summary>
    public static List<Manifest?> GetManifestsForTemplates(List<string> templatePaths) => templatePaths.Select(GetManifestInDir).ToList();

    /// <summary>
    /// Copies the template to <paramref name="path"/>, then installs the packages its vpm-manifest asks for
    /// that it does not carry.
    /// </summary>
    public static async Task<bool> CreateProjectFromTemplate(string path, string templatePath)
    {
        try
        {
            // The copy runs on the thread pool and overwrites files already at the target.
            await Task.Run(() => Utilities.DirectoryCopy(templatePath, path, true));
            File.Delete(Path.Combine(path, ManifestFileName));
            var project = new UnityProject(path);
            // Packages whose folder came with the template are skipped; the rest go through
            // AddVPMPackage with every provider.
            foreach (var (id, dependency) in VPMProjectManifest.Load(path).dependencies)
                if (!Directory.Exists(Path.Combine(project.PackagesFolder, id)))
                    project.AddVPMPackage(id, dependency.version, null);
            VRCLibLogger.LogInfo($"Created project {path} from template {templatePath}");
            return true;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError($"Could not create project {path} from {templatePath}: {e.Message}");
            return false;
        }
    }
}
