/*
 * Holds the app's single LiteDB connection and its two typed collections. Initialize must run
 * before either collection property is used, because they are null until then. Teardown closes the
 * file.
 */
using LiteDB;
using VRC.CreatorCompanion.Core.Models;

namespace VRC.CreatorCompanion.Core;

/// <summary>
/// The app's LiteDB file in the data folder, with the user's projects and known Unity editors.
/// </summary>
public class VCCDatabase
{
    public static VCCDatabase Instance { get; } = new();

    public static readonly string DatabasePath = Path.Combine(VCC.DataPath, "vcc.liteDb");

    private LiteDatabase? _database;

    public ILiteCollection<Project> ProjectsCollection { get; private set; } = null!;
    public ILiteCollection<UnityVersion> UnityVersionCollection { get; private set; } = null!;

    public void Initialize()
    {
        // The data folder may not exist on first run, and LiteDatabase needs its parent folder to
        // be present.
        Directory.CreateDirectory(VCC.DataPath);
        _database = new LiteDatabase(DatabasePath);
        ProjectsCollection = _database.GetCollection<Project>("projects");
        // Indexes Path, which the Exists(p => p.Path == path) lookups filter on.
        ProjectsCollection.EnsureIndex(p => p.Path);
        UnityVersionCollection = _database.GetCollection<UnityVersion>("unityVersions");
    }

    public void Teardown()
    {
        _database?.Dispose();
        _database = null;
    }
}
