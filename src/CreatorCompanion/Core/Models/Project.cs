using LiteDB;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core.Models;

/// <summary>
/// A project in the user's list, as the database keeps it.
/// </summary>
public class Project
{
    public ObjectId ProjectId { get; set; } = null!;
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string UnityVersion { get; set; } = "";
    public bool Favorite { get; set; }
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Whether an editor of the project's Unity version is known; set by CheckInstalledUnityVersion.
    /// </summary>
    [BsonIgnore]
    public bool UnityVersionInstalled { get; set; }

    public Project()
    {
    }

    public Project(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path));
        UnityVersion = new UnityProject(path).UnityVersion;
        LastModified = Directory.Exists(path) ? Directory.GetLastWriteTime(path) : DateTime.Now;
    }

    /// <summary>
    /// Takes the project's Unity version from its folder, and stores it.
    /// </summary>
    public void UpdateFromUnityProject(UnityProject project)
    {
        if (!project.valid) return;
        UnityVersion = project.UnityVersion;
        Store();
    }

    public void UpdateLastModified()
    {
        LastModified = DateTime.Now;
        Store();
    }

    public void CheckInstalledUnityVersion(List<UnityVersion> unityVersions)
    {
        UnityVersionInstalled = unityVersions.Any(v => v.Version == UnityVersion);
    }

    private void Store()
    {
        if (ProjectId != null) VCCDatabase.Instance.ProjectsCollection.Update(this);
    }

    public static explicit operator UnityProject(Project project) => new(project.Path);

    public static explicit operator Project(UnityProject project) => new(project.Path);
}
