/*
 * Shapes of the JSON the app exchanges with its web front end: the response envelope, handler
 * options, WebSocket messages, alerts and several response payloads. Member names are written in
 * lower case to match the keys the front end uses.
 */
using System.Text.Json.Serialization;

namespace VCCApp.Models;

/// <summary>
/// What every HTTP handler returns; ApiServer serializes it as the response body.
/// </summary>
[JsonDerivedType(typeof(ApiResult))]
[JsonDerivedType(typeof(ApiError))]
public interface IApiResponse
{
    bool success { get; set; }
    object? data { get; set; }
}

public class ApiResult : IApiResponse
{
    public bool success { get; set; }
    public object? data { get; set; }
}

public class ApiError : IApiResponse
{
    public bool success { get; set; }
    /// <summary>
    /// An ApiError only says it failed if success is left false, since its default is false.
    /// </summary>
    public string error { get; set; } = "";
    public object? data { get; set; }
}

public class HandlerOptions
{
    /// <summary>
    /// Milliseconds a handler may run before the request ends with a timeout.
    /// </summary>
    public int Timeout = 30000;
}

public class WSMessage
{
    public string messageType { get; set; } = "";
    public object? data { get; set; }
}

public enum AlertMessageType
{
    Info,
    Success,
    Warning,
    Error
}

public class AlertMessage
{
    public AlertMessageType type { get; set; }
    public string title { get; set; } = "";
    public string description { get; set; } = "";
    public bool learnMoreShown { get; set; }
}

public class SupportedUnityVersionsResponse
{
    public List<string> supported;
    public string recommended;
}

public class TemplateResponseObject
{
    public VRC.PackageManagement.Core.Templates.Manifest manifest;
    public string path;
}

public class ProjectManifestResponse
{
    public VRC.CreatorCompanion.Core.Models.Project project;
    public List<VRC.PackageManagement.Core.Types.Packages.IVRCPackage> dependencies;
}
