/*
 * Lists packages from a folder on disk and installs them by copying. GetAll reads the folder's own
 * package.json first and, only when that is missing or unreadable, each direct subfolder's;
 * HasPackage rescans the disk on every call.
 */
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers;

/// <summary>
/// Packages on disk: the folder itself when it holds a package.json, else each of its subfolders that does.
/// </summary>
public class LocalFolderPackageProvider : IVRCPackageProvider
{
    public readonly string Folder;

    public LocalFolderPackageProvider(string folder)
    {
        Folder = folder;
    }

    public List<IVRCPackage> GetAll()
    {
        // A missing folder lists no packages.
        if (!Directory.Exists(Folder)) return new List<IVRCPackage>();
        var own = VRCPackageManifest.Read(Folder);
        if (own != null) return new List<IVRCPackage> { own };
        return Directory.GetDirectories(Folder)
            .Select(VRCPackageManifest.Read)
            .Where(m => m != null)
            .Cast<IVRCPackage>()
            .ToList();
    }

    public bool HasPackage(string id) => GetAll().Any(p => p.Id == id);

    public Task InstallPackage(VRCPackageManifest package, string targetFolder)
    {
        // LocalPath is set when Read loads the manifest; the copy is synchronous and overwrites
        // existing files.
        Utilities.DirectoryCopy(package.LocalPath!, targetFolder, true);
        return Task.CompletedTask;
    }
}
