using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types;

/// <summary>
/// A repository listing: every version of every package the repository offers.
/// </summary>
public class VRCRepoList
{
    public class Package
    {
        public Dictionary<string, VRCPackageManifest> versions = new();
    }

    public string name = "";
    public string id = "";
    public string url = "";
    public string author = "";
    public Dictionary<string, Package> packages = new();
}
