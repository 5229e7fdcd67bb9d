/*
 * Each class is the body of one front-end action. ObjectId members hold LiteDB ids and get no
 * initializer, so they stay null when the body omits them.
 */
using LiteDB;

namespace VCCApp.Models;

// Request bodies, read with System.Text.Json: public properties named as the web app sends them.

public class OpenFolderPickerRequest { public string? startingPath { get; set; } }

public class OpenFilePickerRequest { public string? startingPath { get; set; } }

public class OpenUrlRequest { public string url { get; set; } = ""; }

public class LaunchToolRequest { public string toolId { get; set; } = ""; }

public class OpenFolderRequest { public string path { get; set; } = ""; }

public class OpenUnityProjectRequest
{
    /// <summary>
    /// When read through ObjectIdConverter, a blank or empty string also gives null here.
    /// </summary>
    public ObjectId id { get; set; }
    public string? unityVersion { get; set; }
}

public class BringProjectToFrontRequest { public string path { get; set; } = ""; }

public class SetPiiRequest { public bool piiState { get; set; } }

public class SetTrackCommunityReposRequest { public bool trackCommunityReposState { get; set; } }

public class ShowPreReleaseRequest { public bool showPreReleasePackages { get; set; } }

public class SetDefaultProjectsFolderRequest { public string defaultProjectPath { get; set; } = ""; }

public class SetProjectBackupPathRequest { public string projectBackupPath { get; set; } = ""; }

/// <summary>
/// HubIsInstalled treats a blank or missing Hub path in the settings as no Hub installed.
/// </summary>
public class SetPathToUnityHubRequest { public string? pathToUnityHub { get; set; } }

public class SetUserPackageRequest { public string packageFolder { get; set; } = ""; }

public class DeleteUserPackageRequest { public string packageFolder { get; set; } = ""; }

public class SetPreferredUnityVersionRequest
{
    public string path { get; set; } = "";
    public string majorVersion { get; set; } = "";
}

public class AddUnityVersionRequest
{
    public string unityVersion { get; set; } = "";
    public string unityPath { get; set; } = "";
}

public class RemoveUnityVersionRequest { public ObjectId id { get; set; } }

/// <summary>
/// These two members match the arguments of Utilities.ValidateProjectPath(folder, name). That
/// method trims the name, rejects characters that folder names cannot hold, and joins the two
/// parts.
/// </summary>
public class ValidateProjectPathRequest
{
    public string projectFolder { get; set; } = "";
    public string projectName { get; set; } = "";
}

public class CreateProjectRequest
{
    public string templatePath { get; set; } = "";
    /// <summary>
    /// The single-path form of ValidateProjectPath requires a full path that does not exist yet.
    /// </summary>
    public string projectPath { get; set; } = "";
}

public class AddExistingProjectRequest { public string projectPath { get; set; } = ""; }

public class RemoveProjectRequest { public ObjectId id { get; set; } }

public class ProjectManifestRequest { public ObjectId id { get; set; } }

public class AddPackageRequest
{
    public ObjectId projectId { get; set; }
    public string packageId { get; set; } = "";
    public string version { get; set; } = "";
}

public class RemovePackageRequest
{
    public ObjectId projectId { get; set; }
    public string packageId { get; set; } = "";
}

public class BackupProjectRequest { public ObjectId id { get; set; } }

public class MigrateProjectRequest
{
    public ObjectId id { get; set; }
    public bool inPlace { get; set; }
    public string? version { get; set; }
}

public class CloseSpawnedProcessRequest { public string id { get; set; } = ""; }

/// <summary>
/// UnityInstaller.InstallUnity reports success only if an editor whose version string equals the
/// requested one is known after the Hub finishes.
/// </summary>
public class InstallUnityRequest { public string? version { get; set; } }

public class DeleteRepoRequest { public string repoId { get; set; } = ""; }

/// <summary>
/// Being a struct without initializers, an omitted url or headers stays null. Repos.AddRepo accepts
/// null headers and uses an empty dictionary instead.
/// </summary>
public struct AddPackageRepoRequest
{
    public string url { get; set; }
    public Dictionary<string, string> headers { get; set; }
}
