using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers;

/// <summary>
/// A source of packages: a repository listing or a folder on disk.
/// </summary>
public interface IVRCPackageProvider
{
    List<IVRCPackage> GetAll();

    bool HasPackage(string id);

    /// <summary>
    /// Puts the package's files into <paramref name="targetFolder"/>.
    /// </summary>
    Task InstallPackage(VRCPackageManifest package, string targetFolder);
}
