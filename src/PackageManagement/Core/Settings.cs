/*
 * Keeps the user's settings as indented JSON in one file under the data folder, read into a
 * Settings instance and written back whole. Load and Save share one static lock, so reads and
 * writes of the file from different threads do not interleave, and Save raises OnSettingsChanged
 * once the lock is released. The project list methods save on each change they make, while the
 * local package folder methods only change the list in memory and need a later Save.
 */
using Newtonsoft.Json;
using VRC.CreatorCompanion.Core;

namespace VRC.PackageManagement.Core;

/// <summary>
/// The user's settings, kept as settings.json in the data folder. Load reads the file (writing the defaults
/// when there is none) and gives null when it cannot be read; Save writes it and raises OnSettingsChanged.
/// </summary>
public class Settings
{
    public static readonly string DefaultPath = System.IO.Path.Combine(VCC.DataPath, "settings.json");

    public static readonly JsonSerializerSettings JsonWriteOptions = new() { Formatting = Formatting.Indented };

    /// <summary>
    /// Raised after every Save with the instance that was written; handlers run outside FileLock.
    /// </summary>
    public static event Action<Settings>? OnSettingsChanged;

    private static readonly object FileLock = new();

    public class WindowSizeData
    {
        public int width;
        public int height;
        public int x;
        public int y;
    }

    public class UserRepo
    {
        public string id = "";
        public string name = "";
        public string url = "";
        public string localPath = "";
        public Dictionary<string, string> headers = new();
    }

    /// <summary>
    /// Kept out of the JSON; Load sets it to DefaultPath, so an instance made any other way has it
    /// null.
    /// </summary>
    [JsonIgnore]
    public string? Path { get; private set; }

    public string pathToUnityHub = "";
    public List<string> userProjects = new();
    public Dictionary<string, string> preferredUnityEditors = new();
    public string defaultProjectPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Projects");
    public string projectBackupPath = System.IO.Path.Combine(VCC.DataPath, "Project Backups");
    public List<string> userPackageFolders = new();
    public List<UserRepo> userRepos = new();
    public WindowSizeData windowSizeData = new();
    public bool allowPii;
    public bool showPrereleasePackages;
    /// <summary>
    /// The only setting that defaults to on.
    /// </summary>
    public bool trackCommunityRepos = true;

    public static Settings? Load()
    {
        lock (FileLock)
        {
            if (!File.Exists(DefaultPath))
            {
                // A missing file is written with the defaults at once. Save takes FileLock again,
                // which works because C# locks are re-entrant on the same thread.
                var defaults = new Settings { Path = DefaultPath };
                defaults.Save();
                return defaults;
            }

            try
            {
                var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(DefaultPath));
                // A file holding just the JSON literal null deserializes to null.
                if (settings == null) return null;
                settings.Path = DefaultPath;
                // A missing field keeps its initializer, but an explicit null in the file would
                // leave windowSizeData null, so it is replaced here.
                settings.windowSizeData ??= new WindowSizeData();
                return settings;
            }
            catch (JsonException e)
            {
                VRCLibLogger.LogError("Could not read settings: " + e.Message);
                return null;
            }
        }
    }

    public void Save()
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DefaultPath)!);
            File.WriteAllText(DefaultPath, JsonConvert.SerializeObject(this, JsonWriteOptions));
        }
        OnSettingsChanged?.Invoke(this);
    }

    public void AddProject(string path)
    {
        if (userProjects.Contains(path)) return;
        // New projects go to the front; a path already listed is left where it is and nothing is
        // saved.
        userProjects.Insert(0, path);
        Save();
    }

    public void RemoveProject(string path)
    {
        // Saves only when the path was in the list.
        if (userProjects.Remove(path)) Save();
    }

    public void SortProjectToTop(string path)
    {
        // Moves a listed path to the front, or adds an unlisted one there; saves in both cases.
        userProjects.Remove(path);
        userProjects.Insert(0, path);
        Save();
    }

    public void AddLocalPackage(string folder)
    {
        if (!userPackageFolders.Contains(folder)) userPackageFolders.Add(folder);
    }

    public void RemoveLocalPackage(string folder)
    {
        userPackageFolders.Remove(folder);
    }
}
