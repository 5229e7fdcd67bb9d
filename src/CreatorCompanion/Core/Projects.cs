using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core;

public static class Projects
{
    /// <summary>
    /// Makes the project list of the settings and the database the same: a project in only one of them is
    /// added to the other.
    /// </summary>
    public static void SyncWithSettings()
    {
        var settings = Settings.Load();
        if (settings == null) return;
        var collection = VCCDatabase.Instance.ProjectsCollection;
        foreach (var path in settings.userProjects)
            if (!collection.Exists(p => p.Path == path) && PackageManagement.Core.Utilities.FolderIsUnityProject(path))
                collection.Insert(new Project(path));

        var missing = collection.FindAll().Select(p => p.Path).Where(p => !settings.userProjects.Contains(p)).ToList();
        if (missing.Count == 0) return;
        settings.userProjects.AddRange(missing);
        settings.Save();
    }

    /// <summary>
    /// Drops the projects whose folder is no longer a Unity project, from the database and the settings.
    /// </summary>
    public static void RemoveInvalidProjects()
    {
        var settings = Settings.Load();
        if (settings == null) return;
        var collection = VCCDatabase.Instance.ProjectsCollection;
        foreach (var project in collection.FindAll().ToList())
            if (!PackageManagement.Core.Utilities.FolderIsUnityProject(project.Path))
                collection.Delete(project.ProjectId);

        if (settings.userProjects.RemoveAll(p => !PackageManagement.Core.Utilities.FolderIsUnityProject(p)) > 0)
            settings.Save();
    }
}
