namespace VRC.PackageManagement.Core.Types.Packages;

/// <summary>
/// A package at one version, as a provider lists it.
/// </summary>
public interface IVRCPackage
{
    string Id { get; }
    string Version { get; }
    string DisplayName { get; }
    string Description { get; }
    Dictionary<string, string> Dependencies { get; }
}
