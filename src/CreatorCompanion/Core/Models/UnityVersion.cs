using LiteDB;

namespace VRC.CreatorCompanion.Core.Models;

/// <summary>
/// A Unity editor the app knows: found through Unity Hub, or added by the user.
/// </summary>
public class UnityVersion
{
    public ObjectId Id { get; set; } = null!;
    public string Path { get; set; } = "";
    public string Version { get; set; } = "";
    public bool LoadedFromHub { get; set; }

    public UnityVersion()
    {
    }

    public UnityVersion(string path, string version, bool loadedFromHub)
    {
        Path = path;
        Version = version;
        LoadedFromHub = loadedFromHub;
    }
}
