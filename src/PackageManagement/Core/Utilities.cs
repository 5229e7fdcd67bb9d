using System.Diagnostics;

namespace VRC.PackageManagement.Core;

public static class Utilities
{
    /// <summary>
    /// Shows the folder in the system's file manager; null when it is not a folder.
    /// </summary>
    public static Process? OpenFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return null;
        var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        var startInfo = new ProcessStartInfo(opener) { UseShellExecute = false };
        startInfo.ArgumentList.Add(path);
        return Process.Start(startInfo);
    }

    /// <summary>
    /// Copies the files of <paramref name="source"/> into <paramref name="destination"/>, and its
    /// subfolders too when <paramref name="copySubDirs"/> is set, except those named in
    /// <paramref name="skipFolders"/>.
    /// </summary>
    public static void DirectoryCopy(string source, string destination, bool copySubDirs, ICollection<string>? skipFolders = null, CancellationToken token = default)
    {
        var directory = new DirectoryInfo(source);
        if (!directory.Exists) throw new DirectoryNotFoundException("Source folder does not exist: " + source);
        Directory.CreateDirectory(destination);
        foreach (var file in directory.GetFiles())
        {
            token.ThrowIfCancellationRequested();
            file.CopyTo(Path.Combine(destination, file.Name), true);
        }
        if (!copySubDirs) return;
        foreach (var subDirectory in directory.GetDirectories())
        {
            if (skipFolders != null && skipFolders.Contains(subDirectory.Name)) continue;
            DirectoryCopy(subDirectory.FullName, Path.Combine(destination, subDirectory.Name), true, null, token);
        }
    }

    /// <summary>
    /// A Unity project folder holds Assets/, Packages/ and ProjectSettings/ProjectVersion.txt.
    /// </summary>
    public static bool FolderIsUnityProject(string path)
    {
        return Directory.Exists(Path.Combine(path, "Assets")) &&
               Directory.Exists(Path.Combine(path, "Packages")) &&
               File.Exists(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt"));
    }
}
