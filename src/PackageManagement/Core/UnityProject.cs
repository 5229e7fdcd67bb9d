using System.IO.Compression;
using System.Text.RegularExpressions;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using SemVersion = SemanticVersioning.Version;

namespace VRC.PackageManagement.Core;

/// <summary>
/// A Unity project folder: its Unity version and the packages in its Packages folder.
/// </summary>
public class UnityProject
{
    /// <summary>
    /// Folders Unity makes again on its own; backups and copies leave them out.
    /// </summary>
    private static readonly string[] GeneratedFolders = { "Library", "Temp" };

    private static bool _unityVersionMigrationRunning;

    public static CancellationTokenSource UnityVersionMigrationCancellationSource { get; private set; } = new();

    public readonly string Path;
    public readonly bool valid;
    public readonly string UnityVersion = "";

    public UnityProject(string path)
    {
        Path = path;
        valid = !string.IsNullOrWhiteSpace(path) && Utilities.FolderIsUnityProject(path);
        if (valid) UnityVersion = ReadUnityVersion(path);
    }

    public string PackagesFolder => System.IO.Path.Combine(Path, "Packages");

    /// <summary>
    /// The packages installed in the project.
    /// </summary>
    public LocalFolderPackageProvider VPMProvider => new(PackagesFolder);

    private static string ProjectVersionFile(string path) => System.IO.Path.Combine(path, "ProjectSettings", "ProjectVersion.txt");

    private static string ReadUnityVersion(string path)
    {
        var match = Regex.Match(File.ReadAllText(ProjectVersionFile(path)), @"m_EditorVersion:\s*(\S+)");
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>
    /// Installs the package at that version, and the packages it needs that the project lacks, from the given
    /// providers (all of them when null), and records them in Packages/vpm-manifest.json.
    /// </summary>
    public bool AddVPMPackage(string id, string version, IEnumerable<IVRCPackageProvider>? providers)
    {
        var plan = PlanInstall(id, version, (providers ?? Repos.All).ToList());
        var manifest = VPMProjectManifest.Load(Path);
        foreach (var (provider, package) in plan)
        {
            var target = System.IO.Path.Combine(PackagesFolder, package.name);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            provider.InstallPackage(package, target).GetAwaiter().GetResult();
            manifest.locked[package.name] = new VPMProjectManifest.LockedDependency
            {
                version = package.version,
                dependencies = new Dictionary<string, string>(package.vpmDependencies)
            };
            VRCLibLogger.LogInfo($"Installed {package.name}@{package.version} in {Path}");
        }
        manifest.dependencies[id] = new VPMProjectManifest.Dependency { version = version };
        manifest.Save(Path);
        return true;
    }

    public bool RemoveVPMPackage(string id)
    {
        var manifest = VPMProjectManifest.Load(Path);
        var folder = System.IO.Path.Combine(PackagesFolder, id);
        var known = manifest.locked.Remove(id) | manifest.dependencies.Remove(id);
        if (!known && !Directory.Exists(folder)) return false;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        manifest.Save(Path);
        return true;
    }

    /// <summary>
    /// What adding the package would install: package id to the version it would stand at.
    /// </summary>
    public Dictionary<string, string> GetPackageChanges(string id, string version)
    {
        return PlanInstall(id, version, Repos.All.ToList())
            .ToDictionary(p => p.package.name, p => p.package.version);
    }

    /// <summary>
    /// The package at the asked version, then for each dependency the project does not already meet, the
    /// newest version in its range, and so on for theirs.
    /// </summary>
    private List<(IVRCPackageProvider provider, VRCPackageManifest package)> PlanInstall(string id, string version, List<IVRCPackageProvider> providers)
    {
        var installed = VPMProjectManifest.Load(Path).locked;
        var plan = new List<(IVRCPackageProvider provider, VRCPackageManifest package)>();

        void Add(string packageId, SemanticVersioning.Range range)
        {
            var planned = plan.FirstOrDefault(p => p.package.name == packageId);
            if (planned.package != null)
            {
                if (!range.IsSatisfied(planned.package.version, true))
                    throw new InvalidOperationException($"{packageId} is needed both at {planned.package.version} and at {range}");
                return;
            }

            var candidate = providers
                .SelectMany(p => p.GetAll().OfType<VRCPackageManifest>().Where(m => m.name == packageId).Select(m => (provider: p, package: m)))
                .Where(c => SemVersion.TryParse(c.package.version, true, out var v) && range.IsSatisfied(v))
                .OrderByDescending(c => new SemVersion(c.package.version, true))
                .FirstOrDefault();
            if (candidate.package == null)
                throw new InvalidOperationException($"No version of {packageId} matching {range} was found in the repositories");

            plan.Add(candidate);
            foreach (var dependency in candidate.package.vpmDependencies)
            {
                var dependencyRange = new SemanticVersioning.Range(dependency.Value, true);
                if (installed.TryGetValue(dependency.Key, out var present) && dependencyRange.IsSatisfied(present.version, true))
                    continue;
                Add(dependency.Key, dependencyRange);
            }
        }

        Add(id, new SemanticVersioning.Range("=" + version, true));
        return plan;
    }

    /// <summary>
    /// Zips the project, without its generated folders, into the backup folder of the settings.
    /// </summary>
    public async Task<(bool, string)> MakeBackup()
    {
        try
        {
            var backupFolder = Settings.Load()!.projectBackupPath;
            Directory.CreateDirectory(backupFolder);
            var zipPath = System.IO.Path.Combine(backupFolder, $"{System.IO.Path.GetFileName(Path)}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.zip");
            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
                {
                    var relative = System.IO.Path.GetRelativePath(Path, file).Replace('\\', '/');
                    if (GeneratedFolders.Any(f => relative.StartsWith(f + "/"))) continue;
                    zip.CreateEntryFromFile(file, relative);
                }
            });
            VRCLibLogger.LogInfo($"Backed up {Path} to {zipPath}");
            return (true, zipPath);
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError($"Backup of {Path} failed: {e.Message}");
            return (false, e.Message);
        }
    }

    /// <summary>
    /// Moves a project whose packages stand as loose folders onto installed packages: each listed package
    /// whose legacy folders the project holds is installed and its folders deleted. Without
    /// <paramref name="inPlace"/> this is done on a copy beside the project.
    /// </summary>
    public static async Task<UnityProject?> MigrateLegacyProject(string path, bool inPlace)
    {
        try
        {
            var target = inPlace ? path : await CopyProject(path, "-Migrated", CancellationToken.None);
            var project = new UnityProject(target);
            var newestPackages = Repos.All
                .SelectMany(p => p.GetAll().OfType<VRCPackageManifest>())
                .GroupBy(m => m.name)
                .Select(g => g.OrderByDescending(m => new SemVersion(m.version, true)).First());
            foreach (var package in newestPackages)
            {
                if (package.legacyFolders == null ||
                    !package.legacyFolders.Keys.Any(f => Directory.Exists(System.IO.Path.Combine(target, f.Replace('\\', '/')))))
                    continue;
                project.AddVPMPackage(package.name, package.version, null);
            }

            if (!File.Exists(VPMProjectManifest.PathIn(target))) new VPMProjectManifest().Save(target);
            VPMProjectManifest.DeleteLegacyPackageFolders(target);
            return project;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError($"Migration of {path} failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Moves a project to the recommended Unity version: its ProjectVersion names that version, and the packages
    /// it asked for are updated to their newest versions. Without <paramref name="inPlace"/> this is done on a
    /// copy beside the project. When cancelled, the copy is dropped and the original project is returned.
    /// </summary>
    public static async Task<UnityProject?> Migrate2019ProjectTo2022(string path, bool inPlace)
    {
        UnityVersionMigrationCancellationSource = new CancellationTokenSource();
        var token = UnityVersionMigrationCancellationSource.Token;
        _unityVersionMigrationRunning = true;
        string? copy = null;
        try
        {
            var target = inPlace ? path : copy = await CopyProject(path, "-" + UnityEditorList.RecommendedUnityVersion.Split('.')[0], token);
            token.ThrowIfCancellationRequested();

            var versionFile = ProjectVersionFile(target);
            var versionText = Regex.Replace(File.ReadAllText(versionFile), @"m_EditorVersionWithRevision:.*\r?\n?", "");
            File.WriteAllText(versionFile, Regex.Replace(versionText, @"m_EditorVersion:\s*\S+", "m_EditorVersion: " + UnityEditorList.RecommendedUnityVersion));

            var project = new UnityProject(target);
            foreach (var (id, asked) in VPMProjectManifest.Load(target).dependencies)
            {
                token.ThrowIfCancellationRequested();
                var newest = Repos.All.SelectMany(p => p.GetAll())
                    .Where(p => p.Id == id)
                    .Select(p => new SemVersion(p.Version, true))
                    .DefaultIfEmpty()
                    .Max();
                if (newest != null && newest > new SemVersion(asked.version, true))
                    project.AddVPMPackage(id, newest.ToString(), null);
            }
            return project;
        }
        catch (OperationCanceledException)
        {
            VRCLibLogger.LogInfo($"Migration of {path} was cancelled");
            if (copy != null && Directory.Exists(copy)) Directory.Delete(copy, true);
            return new UnityProject(path);
        }
        finally
        {
            _unityVersionMigrationRunning = false;
        }
    }

    public static bool IsUnityVersionMigrationRunning() => _unityVersionMigrationRunning;

    public static void CancelUnityVersionMigration() => UnityVersionMigrationCancellationSource.Cancel();

    /// <summary>
    /// Copies the project, without its generated folders, to a new folder named after it with the suffix.
    /// </summary>
    private static async Task<string> CopyProject(string path, string suffix, CancellationToken token)
    {
        var target = System.IO.Path.TrimEndingDirectorySeparator(path) + suffix;
        for (var i = 2; Directory.Exists(target); i++)
            target = System.IO.Path.TrimEndingDirectorySeparator(path) + suffix + "-" + i;
        try
        {
            await Task.Run(() => Utilities.DirectoryCopy(path, target, true, GeneratedFolders, token), token);
        }
        catch (OperationCanceledException)
        {
            if (Directory.Exists(target)) Directory.Delete(target, true);
            throw;
        }
        return target;
    }
}
