/*
 * Maps the local HTTP API onto static handler methods and runs each request's work against
 * settings, the project and editor database, package repositories and the desktop window. The
 * constructor finds every private static method that has an ApiHandler attribute and stores it
 * under a "METHOD:/api/path" key, along with any timeout taken from ApiTimeout. TryGetHandler
 * rebuilds the same key from an incoming request so the server can dispatch to the handler.
 * Handlers read JSON bodies or query strings and return an ApiResult or ApiError. Long jobs such
 * as updating, creating, backing up and migrating projects return at once and report their outcome
 * later as WebSocket messages through Program.Server. Work that needs the UI thread, such as file
 * dialogs and starting processes, goes through Program.MainWindow.Invoke.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using NativeFileDialogSharp;
using VCCApp.Attributes;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using ObjectId = LiteDB.ObjectId;
using Utilities = VRC.PackageManagement.Core.Utilities;
using CoreUtilities = VRC.CreatorCompanion.Core.Utilities;
using VRCLibLogger = VRC.PackageManagement.VRCLibLogger;

namespace VCCApp.Services;

/// <summary>
/// Holds the route table; building an instance scans this class by reflection, so handlers are
/// added by declaring attributed static methods rather than by registering them by hand.
/// </summary>
public class HTTPHandlers
{
    /// <summary>
    /// Exposes the live dictionary, not a copy, so anything that holds this property sees later
    /// AddHandler calls and can change the table itself.
    /// </summary>
    public Dictionary<string, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions)> Handlers => _handlers;
    /// <summary>
    /// Keys have the form "POST:/api/commands/openUrl": the HTTP method, a colon, then "/api"
    /// followed by the attribute path. Values pair the delegate with its options.
    /// </summary>
    private readonly Dictionary<string, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions)> _handlers = new();

    /// <summary>
    /// Get a static list of handlers.
    /// </summary>
    public HTTPHandlers()
    {
        // Static | NonPublic returns only the private and internal static methods, which covers
        // every handler here. EmptyHandler, FilterLegacyPackages and
        // HandleAddExistingProjectsInSubfolders are also returned, but they have no ApiHandler
        // attribute, so their key stays empty and they are skipped below.
        var methods = typeof(HTTPHandlers).GetMethods((BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var method in methods)
        {
            // Passing false ignores inherited attributes. Only ApiHandler and ApiTimeoutAttribute
            // are looked at, and any other attribute is passed over.
            var attributes = method.GetCustomAttributes(false);
            var key = "";
            // Starts as the no-op fallback so that a method carrying only ApiTimeout still has a
            // value here. Such a method ends with an empty key and is never added.
            var handler = EmptyHandler;
            var options = new HandlerOptions();
            foreach (var attribute in attributes)
            {
                if (attribute is ApiHandler apiHandler)
                {
                    // CreateDelegate throws if the attributed method does not match
                    // Func<HttpListenerRequest, Task<IApiResponse>>. A handler with the wrong
                    // parameters or return type therefore makes the constructor fail, instead of
                    // being skipped quietly.
                    handler = (Func<HttpListenerRequest, Task<IApiResponse>>)Delegate.CreateDelegate(
                        typeof(Func<HttpListenerRequest, Task<IApiResponse>>), method);
                    // For example, a POST attribute with path "/commands/openUrl" gives
                    // "POST:/api/commands/openUrl". Attributes built with only a path take their
                    // Method from ApiHandler's own constructor.
                    key = $"{apiHandler.Method}:/api{apiHandler.Path}";
                    continue;
                }
                if (attribute is ApiTimeoutAttribute timeoutAttribute)
                {
                    // Options begin with HandlerOptions defaults, and only this attribute changes
                    // them. Attribute order on the method does not matter, because both kinds are
                    // read before the entry is stored.
                    options.Timeout = timeoutAttribute.Timeout;
                }
            }
            // If two methods produce the same key, the one met first is kept and the other is
            // dropped without error. Adding the check avoids the ArgumentException that
            // Dictionary.Add would throw.
            if (!string.IsNullOrWhiteSpace(key) && !_handlers.ContainsKey(key))
            {
                _handlers.Add(key, (handler, options));
            }
        }
    }

    /// <summary>
    /// Unlike the constructor, this uses Dictionary.Add without a check, so registering a key that
    /// already exists throws ArgumentException. The caller must pass the full "METHOD:/api/path"
    /// form for TryGetHandler to find it.
    /// </summary>
    public void AddHandler(string path, (Func<HttpListenerRequest, Task<IApiResponse>>, HandlerOptions) handler)
    {
        _handlers.Add(path, handler);
    }

    /// <summary>
    /// Out values are always assigned, even on a miss, so a caller that ignores the return value
    /// gets EmptyHandler and default options rather than null.
    /// </summary>
    public bool TryGetHandler(HttpListenerRequest request, out Func<HttpListenerRequest, Task<IApiResponse>> handler, out HandlerOptions options)
    {
        if (request.Url == null)
        {
            handler = EmptyHandler;
            options = new HandlerOptions();
            return false;
        }

        // AbsolutePath leaves out the query string, so "GET /api/projects/project?id=abc" looks up
        // "GET:/api/projects/project". The default dictionary comparer is ordinal, so both method
        // and path must match case exactly.
        var key = request.HttpMethod + ":" + request.Url.AbsolutePath;
        if (_handlers.TryGetValue(key, out var value))
        {
            handler = value.Item1;
            options = value.Item2;
            return true;
        }

        options = new HandlerOptions();
        handler = EmptyHandler;
        return false;
    }

    /// <summary>
    /// Fallback delegate that reports success with no data and does nothing. It is what
    /// TryGetHandler hands back when no route matches.
    /// </summary>
    private static Task<IApiResponse> EmptyHandler(HttpListenerRequest request)
    {
        return Task.FromResult((IApiResponse)new ApiResult { success = true });
    }

    #region Commands

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFolderPicker")]
    static Task<IApiResponse> HandleOpenFolderPicker(HttpListenerRequest request)
    {
        // The body must be JSON with a startingPath member. A null body makes body! fail at the
        // next line with a NullReferenceException.
        var body = JsonSerializer.Deserialize<OpenFolderPickerRequest>(request.InputStream);
        var startingPath = body!.startingPath;
        // When startingPath names a file or a folder that is missing, the dialog opens in its
        // parent instead. For example, "C:\a\b.txt" becomes "C:\a". The parent is not checked for
        // existence in turn.
        if (startingPath != null && !Directory.Exists(startingPath))
        {
            startingPath = Directory.GetParent(startingPath)?.FullName;
        }

        DialogResult? pickedPath = null;
        // The native dialog is opened through the main window's Invoke. pickedPath is read right
        // after this call, so the result depends on Invoke having finished the dialog before it
        // returns.
        Program.MainWindow.Invoke(() =>
        {
            pickedPath = Dialog.FolderPicker(startingPath);
        });

        // The DialogResult is returned as the data whether the user picked a folder or cancelled,
        // so the caller has to inspect it; success is always true.
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = pickedPath });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFilePicker")]
    static Task<IApiResponse> HandleOpenFilePicker(HttpListenerRequest request)
    {
        var body = JsonSerializer.Deserialize<OpenFilePickerRequest>(request.InputStream);
        var startingPath = body!.startingPath;

        DialogResult? pickedPath = null;
        Program.MainWindow.Invoke(() =>
        {
            // No filter list is passed, so every file type can be chosen. Unlike the folder
            // picker, a starting path that does not exist is passed through unchanged.
            pickedPath = Dialog.FileOpen(null, startingPath);
        });

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = pickedPath });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openUrl")]
    static async Task<IApiResponse> HandleOpenUrl(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<OpenUrlRequest>(request.InputStream);
        try
        {
            // The Uri constructor throws UriFormatException on malformed text, and that is the
            // only exception turned into an error result below. Other exceptions, such as those
            // from a null body, leave the method.
            var uri = new Uri(body!.url);
            if (uri.Scheme == "vcc")
            {
                // Links with the app's own "vcc" scheme are handled inside the app and never
                // handed to the operating system.
                return await VCCSchemeHandlers.HandleCustomUrl(uri);
            }

            // Any scheme other than vcc, http or https is refused, so file or other custom links
            // are never launched by the shell.
            if (uri.Scheme != "http" && uri.Scheme != "https")
            {
                return new ApiError { success = false, error = "Unsupported scheme", data = "Unsupported scheme in url " + body.url };
            }

            // UseShellExecute lets the operating system open the URL with its default handler,
            // which is usually the browser. The Process object is not kept.
            new Process { StartInfo = { UseShellExecute = true, FileName = body.url } }.Start();
            return new ApiResult { success = true, data = "Opened url `" + body.url + "`" };
        }
        catch (UriFormatException)
        {
            return new ApiError { success = false, error = "Invalid url", data = "Invalid url " + body!.url };
        }
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/launchTool")]
    static async Task<IApiResponse> HandleLaunchTool(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<LaunchToolRequest>(request.InputStream);
        // The tool id must be a key of _vccTools; an unknown id makes the indexer throw
        // KeyNotFoundException. The mapped path is relative to the application's base directory.
        var toolPath = _vccTools[body!.toolId];
        var fullToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, toolPath);
        var process = new Process();
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.FileName = "file:///" + fullToolPath;
        Program.MainWindow.Invoke(() =>
        {
            // The process is started on the UI thread through Invoke, and the handler reports
            // success without checking that Start returned true.
            process.Start();
        });

        return new ApiResult { success = true, data = "Launched tool `" + body.toolId + "`" };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/clearSettings")]
    static Task<IApiResponse> HandleClearSettings(HttpListenerRequest request)
    {
        // Clearing a missing file is reported as an error instead of being treated as already
        // done.
        if (!File.Exists(Settings.DefaultPath))
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Failed to clear settings",
                data = "Could not clear settings because settings file does not exist"
            });
        }

        File.Delete(Settings.DefaultPath);
        // Settings are loaded again straight after the delete. The result and the log line both
        // describe the file as recreated by this step.
        Settings.Load();
        VRCLibLogger.LogInfo("Settings file has been cleared and recreated");
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "Settings file has been cleared and recreated" });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/backupSettings")]
    static Task<IApiResponse> HandleBackupSettings(HttpListenerRequest request)
    {
        if (!File.Exists(Settings.DefaultPath))
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Failed to backup settings",
                data = "Could not backup settings because settings file does not exist"
            });
        }

        var settingsContent = File.ReadAllText(Settings.DefaultPath);
        // Backups are written next to the settings file, in the same folder.
        var settingsFolder = Directory.GetParent(Settings.DefaultPath)!.FullName;
        var files = Directory.GetFiles(settingsFolder);
        // Counting starts at 1 and goes up once for every "settings-old*.json" file. With
        // settings-old-1.json and settings-old-2.json present, backupIndex becomes 3.
        var backupIndex = 1;
        foreach (var file in files)
        {
            if (Path.GetFileName(file).StartsWith("settings-old") && Path.GetExtension(file) == ".json")
            {
                backupIndex++;
            }
        }

        // Skips numbers still taken after an earlier backup was deleted.
        while (File.Exists(Path.Combine(settingsFolder, $"settings-old-{backupIndex}.json")))
            backupIndex++;
        // Example: if only settings-old-2.json remains, the count gives 2, the loop above sees it
        // taken and moves on to 3, so no existing backup is overwritten.
        var backupPath = Path.Combine(settingsFolder, $"settings-old-{backupIndex}.json");
        // The backup is a plain text copy of the current file, taken before any change, and the
        // original is left in place.
        File.WriteAllText(backupPath, settingsContent);
        VRCLibLogger.LogInfo("Settings file has been backed up to " + backupPath);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "Settings file has been backed up" });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/update")]
    static async Task<IApiResponse> HandleUpdate(HttpListenerRequest request)
    {
        // Only the update check is awaited here. The download and install run in the background,
        // after this request has already answered.
        var updateInfo = await VCCUpdater.UpdateAvailable();
        if (!updateInfo.UpdateAvailable)
        {
            return new ApiError { success = false, error = "Failed to update", data = "Creator Companion is up to date" };
        }

        // Fire-and-forget: the HTTP reply goes out at once with status "updating", and every later
        // step reports through WebSocket "updateProgress" and "updateStatus" messages.
        _ = Task.Run(async () =>
        {
            var filePath = "";
            // Starting at -1 lets the first report, even 0%, through. After that a message is sent
            // only when the percentage rises, so repeated values from the download are not resent.
            var lastProgressCount = -1;
            await VCCUpdater.DownloadUpdate((sender, args) =>
            {
                if (args.ProgressPercentage > lastProgressCount)
                {
                    lastProgressCount = args.ProgressPercentage;
                    var message = new WSMessage { messageType = "updateProgress", data = args.ProgressPercentage };
                    // The callback is synchronous, so it blocks with Wait until each progress
                    // message is sent. This keeps the messages in order.
                    Task.Run(async () => await Program.Server.SendWSMessage(message)).Wait();
                }
            }, path => filePath = path);

            // 100% is sent after DownloadUpdate finishes whether or not a file arrived. The
            // filePath check below decides whether it actually worked.
            await Program.Server.SendWSMessage(new WSMessage { messageType = "updateProgress", data = 100 });

            // filePath is set only by the completion callback passed to DownloadUpdate. If it is
            // still empty, no downloaded installer is known.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                await Program.Server.SendWSMessage(new WSMessage
                {
                    messageType = "updateStatus",
                    data = new ApiError { success = false, error = "Failed to update", data = "New version download was unsuccessful" }
                });
                return;
            }

            var installer = new Process
            {
                StartInfo = new ProcessStartInfo(filePath) { UseShellExecute = true, Arguments = "/SILENT" }
            };
            if (!installer.Start())
            {
                await Program.Server.SendWSMessage(new WSMessage
                {
                    messageType = "updateStatus",
                    data = new ApiError { success = false, error = "Failed to update", data = "Could not start the installer process" }
                });
                return;
            }

            await Program.Server.SendWSMessage(new WSMessage
            {
                messageType = "updateStatus",
                data = new ApiResult { success = true, data = "Updater launched, closing the VCC" }
            });
            // The app window is closed after the installer starts and the success message is sent.
            Program.MainWindow.Close();
        });

        return new ApiResult { success = true, data = new { status = "updating", message = "Starting the update" } };
    }

    #endregion

    #region Info endpoints

    [ApiHandler("/info/updateInfo")]
    static async Task<IApiResponse> HandleGetUpdateInfo(HttpListenerRequest request)
    {
        // Returns the update check result as it stands; nothing is downloaded here.
        var updateInfo = await VCCUpdater.UpdateAvailable();

        return new ApiResult { success = true, data = updateInfo };
    }
    
    #endregion

    #region Projects

    [ApiHandler("/projects")]
    static Task<IApiResponse> HandleGetProjectsList(HttpListenerRequest request)
    {
        // Sync with the settings and remove invalid projects that could've been deleted since the last time the app was opened
        Projects.SyncWithSettings();
        // Runs after the settings sync and before the database read, so the list returned does not
        // include projects that have just been pruned.
        Projects.RemoveInvalidProjects();

        var projects = VCCDatabase.Instance.ProjectsCollection.FindAll().ToList();
        // Editor records are read once and shared by every project's check below, instead of being
        // queried again per project.
        var unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();

        // Update projects unity versions with the Unity editors found
        if (unityVersions.Any())
            foreach (var project in projects)
                project.CheckInstalledUnityVersion(unityVersions);

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = projects });
    }

    [ApiHandler("/projects/project")]
    static Task<IApiResponse> HandleGetProject(HttpListenerRequest request)
    {
        // Either query parameter is enough. For example, "?id=<ObjectId>" or
        // "?path=C:\Projects\Foo".
        var projectId = request.QueryString.Get("id");
        var projectPath = request.QueryString.Get("path");

        var lookupById = !string.IsNullOrWhiteSpace(projectId);
        var lookupByPath = !string.IsNullOrWhiteSpace(projectPath);

        if (!lookupById && !lookupByPath)
            return Task.FromResult((IApiResponse)new ApiError
                { success = false, error = "Project id or path are not specified", data = "Either project path or id are required to get project info" });

        var unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();

        Project? project = null;
        if (lookupById)
            project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (lookupByPath)
            project = VCCDatabase.Instance.ProjectsCollection.FindOne(p => p.Path == projectPath);

        if (project == null)
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "Project not found", data = "Project not found" });

        // Updates the project object with what is known about the installed editors before it is
        // returned. The project is not saved back here.
        project.CheckInstalledUnityVersion(unityVersions);

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = project });
    }
    
    [ApiHandler("/projectsInVCCFolder")]
    static async Task<IApiResponse> HandleGetProjectsInVCCFolder(HttpListenerRequest request)
    {
        // Reuses the settings handler as a helper, so a settings failure is returned to the caller
        // unchanged.
        var settingsResponse = await HandleGetSettings(request);
        if (settingsResponse is not ApiResult)
        {
            return settingsResponse;
        }

        var settings = settingsResponse.data as Settings;
        // Keeps only the stored project paths that contain the application's base directory as a
        // substring, which means projects stored under the install folder. If settings or the list
        // is null, an empty list is returned.
        return new ApiResult { success = true, data = settings?.userProjects?
            .Where(p => p.Contains(AppContext.BaseDirectory))
            .ToList() ?? new List<string>() };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openFolder")]
    static async Task<IApiResponse> HandleOpenFolder(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<OpenFolderRequest>(request.InputStream);
        // A null return from OpenFolder is taken as failure, which the message describes as a path
        // that is missing or is not a folder.
        if (Utilities.OpenFolder(body!.path) == null)
        {
            return new ApiError
                { success = false, error = "Failed to open folder", data = "Could not open folder because it does not exist or isn't a folder:  " + body.path };
        }

        return new ApiResult { success = true, data = "Opened folder " + body.path };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openUnityProject")]
    static async Task<IApiResponse> HandleOpenUnityProject(HttpListenerRequest request)
    {
        // ApiServer.JsonOptions is used here, unlike the plain deserializations elsewhere, because
        // the id is looked up with FindById.
        var body = await JsonSerializer.DeserializeAsync<OpenUnityProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
        if (dbProject == null)
        {
            return new ApiError
            {
                success = false,
                error = "Project not found",
                data = "Project not found"
            };
        }

        // Delete legacy package folders so that we don't open a legacy project
        VPMProjectManifest.DeleteLegacyPackageFolders(dbProject.Path);
        
        var project = new UnityProject(dbProject.Path);
        if (!project.valid)
        {
            // A project that is no longer valid is dropped from the database but stays in
            // settings, and the call fails.
            VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
            return new ApiError
            {
                success = false,
                error = "Failed to open project",
                data = "Cannot open project at " + dbProject.Path + " because it is not valid"
            };
        }

        // Stored metadata is refreshed from disk and the last-modified stamp is updated before the
        // editor is chosen.
        dbProject.UpdateFromUnityProject(project);
        dbProject.UpdateLastModified();
        
        // A version in the request overrides the project's own version. For example, "2022.3.6f1"
        // in the body is used even if the project records "2019.4.31f1".
        var targetUnityVersion = !string.IsNullOrWhiteSpace(body.unityVersion) ? body.unityVersion : dbProject.UnityVersion;
        var dbEditor =
            VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == targetUnityVersion);
        var openPath = "";
        if (dbEditor == null)
        {
            // Try to get the preferred unity version
            if (Settings.Load()
                .preferredUnityEditors.TryGetValue(dbProject.UnityVersion.Split('.')[0], out var preferredEditor))
            {
                // Get build
                dbEditor = VCCDatabase.Instance.UnityVersionCollection.FindOne(v =>
                    v.Path == preferredEditor);
                // A preferred path that is no longer among the stored editors is a hard failure.
                if (dbEditor == null)
                {
                    return new ApiError
                    {
                        success = false,
                        error = "Failed to open project",
                        data = "No suitable Unity Version found for " + dbProject.Path
                    };
                }

                // If there is no preferred entry for the major version, openPath stays empty and
                // is passed to OpenProject as it is.
                openPath = dbEditor.Path;
            }
        }
        else
        {
            openPath = dbEditor.Path;        
        }

        if (UnityEditorControl.OpenProject(dbProject.Path, out _, openPath))
        {
            // Only a successful launch moves the project to the top of the settings list.
            Settings.Load().SortProjectToTop(dbProject.Path);
            return new ApiResult { success = true, data = "Opened Unity project " + dbProject.Path };
        }

        return new ApiError { success = false, error = "Failed to open Unity project " + dbProject.Path };
    }
    
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/bringProjectToFront")]
    static async Task<IApiResponse> HandleBringProjectToFront(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<BringProjectToFrontRequest>(request.InputStream);
        

        var success = false;
        // Finds the window by project path; when no window is found, success stays false and an
        // error is returned.
        var window = UnityWindow.GetUnityWindowFromPath(body!.path);
        if (window != null)
            Program.MainWindow.Invoke(() =>
            {
                // BringToFront runs on the UI thread through Invoke, and its return value becomes
                // the result.
                success = window.BringToFront();
            });
            
        if (success)
        {
            return new ApiResult { success = true, data = "Brought the project " + body.path + " to the foreground." };
        }

        return new ApiError
        {
            success = false,
            error = "Could not bring the Unity project " + body.path + " to the foreground."
        };
    }

    #endregion

    #region Settings

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openSettingsJson")]
    static async Task<IApiResponse> HandleOpenSettingsJson(HttpListenerRequest request)
    {
        var settingsResponse = await HandleGetSettings(request);
        // If the settings cannot be read through the helper but the file still exists, the
        // settings folder is opened anyway so the user can inspect or fix the file.
        if (!settingsResponse.success)
        {
            if (File.Exists(Settings.DefaultPath))
            {
                Program.MainWindow.Invoke(() =>
                {
                    var settingsPath = Directory.GetParent(Settings.DefaultPath)?.FullName;
                    if (settingsPath == null)
                    {
                        // A settings path with no parent, such as a drive root, throws here inside
                        // the Invoke callback instead of returning an error result.
                        throw new InvalidOperationException("Settings Json path is null");
                    }
                    Utilities.OpenFolder(settingsPath);
                });

                return new ApiResult { success = true };
            }

            // The settings file is missing as well, so the helper's error is passed through.
            return settingsResponse;
        }

        var settings = settingsResponse.data as Settings;
        Program.MainWindow.Invoke(() =>
        {
            // On the normal path the folder comes from the loaded settings object's Path, not from
            // Settings.DefaultPath.
            var settingsPath = Directory.GetParent(settings!.Path)?.FullName;
            if (settingsPath == null)
            {
                throw new InvalidOperationException("Settings Json path is null");
            }
            Utilities.OpenFolder(settingsPath);
        });

        return new ApiResult { success = true };
    }

    #endregion

    #region VCC

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openTemplatesFolder")]
    static Task<IApiResponse> HandleOpenTemplatesFolder(HttpListenerRequest request)
    {
        // The result of OpenFolder is not checked here, so success is reported even if the folder
        // could not be opened.
        Utilities.OpenFolder(Templates.UserTemplatePath);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "Opened folder " + Templates.UserTemplatePath });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openVCCFolder")]
    static Task<IApiResponse> HandleOpenVCCFolder(HttpListenerRequest request)
    {
        // As with the templates folder, success is reported whatever OpenFolder does.
        Utilities.OpenFolder(VCC.DataPath);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "Opened " + VCC.DataPath });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/openLogsFolder")]
    static Task<IApiResponse> HandleOpenLogsFolder(HttpListenerRequest request)
    {
        // Opens the folder that holds the log file. A log path with no parent throws instead of
        // returning an error result.
        var path = Directory.GetParent(VRCLibLogger.LogPath)?.FullName;
        if (path == null)
        {
            throw new InvalidOperationException("VRCLibLogger path is null");
        }
        Utilities.OpenFolder(path);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "Opened folder " + VRCLibLogger.LogPath });
    }

    #endregion

    #region Settings endpoints

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/pii")]
    static async Task<IApiResponse> HandleSetPii(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetPiiRequest>(request.InputStream);
        // Like every setter below, this loads the current settings, changes one field and saves.
        // Fields not named in the request keep their loaded values.
        var settings = Settings.Load();
        settings.allowPii = body!.piiState;

        settings.Save();
        return new ApiResult { success = true, data = $"Set pii to {body.piiState}" };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/trackCommunityRepos")]
    static async Task<IApiResponse> HandleSetTrackCommunityRepos(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetTrackCommunityReposRequest>(request.InputStream);
        var settings = Settings.Load();
        // Read later by the repo and package handlers: when set, adding a repo or a community
        // package sends an analytics event.
        settings.trackCommunityRepos = body!.trackCommunityReposState;

        settings.Save();
        return new ApiResult { success = true, data = $"Set TrackCommunityRepos to {body.trackCommunityReposState}" };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/showPreReleasePackages")]
    static async Task<IApiResponse> HandleSetShowPreReleasePackages(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<ShowPreReleaseRequest>(request.InputStream);

        var settings = Settings.Load();
        // Only the stored flag changes here; the package lists are not refreshed by this handler.
        settings.showPrereleasePackages = body!.showPreReleasePackages;

        settings.Save();
        return new ApiResult { success = true, data = (body.showPreReleasePackages ? "Showing" : "Not showing") + " pre-release packages" };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/defaultProjectsFolder")]
    static async Task<IApiResponse> HandleSetDefaultProjectsFolder(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetDefaultProjectsFolderRequest>(request.InputStream);
        var settings = Settings.Load();
        // Stored as given, with no check that the folder exists or that the path is well formed.
        settings.defaultProjectPath = body!.defaultProjectPath;

        settings.Save();
        return new ApiResult { success = true, data = body.defaultProjectPath };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/projectBackupPath")]
    static async Task<IApiResponse> HandleSetProjectBackupPath(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetProjectBackupPathRequest>(request.InputStream);
        var settings = Settings.Load();
        // Stored without validation, just like the default projects folder.
        settings.projectBackupPath = body!.projectBackupPath;

        settings.Save();
        return new ApiResult { success = true, data = "Set project backup path to " + body.projectBackupPath };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/settings/pathToUnityHub")]
    static async Task<IApiResponse> HandleSetPathToUnityHub(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetPathToUnityHubRequest>(request.InputStream);

        // Checks run in order: empty first, then existence. File.Exists returns false for
        // directories, so a folder path is refused too.
        if (string.IsNullOrWhiteSpace(body!.pathToUnityHub))
        {
            return new ApiError
            {
                success = false,
                error = "Path is empty",
                data = "Path to Unity Hub cannot be empty"
            };
        }
        
        if (!File.Exists(body.pathToUnityHub))
        {
            return new ApiError
            {
                success = false,
                error = "Invalid path",
                data = "Path to Unity Hub cannot point to a non-existing file"
            };
        }
        
        var settings = Settings.Load();
        // Saved only after both checks pass. The stored value is echoed back as the result data.
        settings.pathToUnityHub = body.pathToUnityHub;

        settings.Save();
        return new ApiResult { success = true, data = settings.pathToUnityHub };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/packages/user")]
    static async Task<IApiResponse> HandleSetUserPackage(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetUserPackageRequest>(request.InputStream);
        var settings = Settings.Load();
        // How duplicates or missing folders are handled is left to AddLocalPackage; this handler
        // only saves afterwards.
        settings.AddLocalPackage(body!.packageFolder);

        settings.Save();
        return new ApiResult { success = true, data = "Added user package " + body.packageFolder };
    }
    
    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/packages/user")]
    static async Task<IApiResponse> HandleDeleteUserPackage(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<DeleteUserPackageRequest>(request.InputStream);
        var settings = Settings.Load();
        // RemoveLocalPackage decides what happens when the folder is not listed; success is still
        // reported.
        settings.RemoveLocalPackage(body!.packageFolder);

        settings.Save();
        return new ApiResult { success = true, data = "Removed user package " + body.packageFolder };
    }

    [ApiHandler("/settings")]
    static Task<IApiResponse> HandleGetSettings(HttpListenerRequest request)
    {
        var settings = Settings.Load();
        if (settings == null)
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Settings file invalid",
                data = "Settings are invalid, or the path to settings was null or empty",
            });
        }

        // A loaded object with no Path is also refused, because callers such as
        // HandleOpenSettingsJson take the folder from it.
        if (settings.Path == null)
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Settings path invalid",
                data = "The path to settings was null or empty",
            });
        }

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = settings });
    }

    #endregion

    #region Unity Editors

    [ApiHandler("/unityEditors")]
    static Task<IApiResponse> HandleGetUnityEditors(HttpListenerRequest request)
    {
        // The refresh runs only when the parameter is exactly the lowercase string "true"; any
        // other value just reads the stored list.
        if (request.QueryString.Get("forceRefresh") == "true")
            UnityEditorList.RefreshEditorList();

        // Returns every stored editor, sorted by Version in descending order, using LiteDB's query
        // ordering.
        var result = VCCDatabase.Instance.UnityVersionCollection.Query().OrderBy(x => x.Version, LiteDB.Query.Descending).ToList();

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = result });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors/refresh")]
    static Task<IApiResponse> HandleRefreshUnityEditors(HttpListenerRequest request)
    {
        // Same output as the GET with forceRefresh=true, but as a POST that always refreshes.
        UnityEditorList.RefreshEditorList();

        var result = VCCDatabase.Instance.UnityVersionCollection.Query().OrderBy(x => x.Version, LiteDB.Query.Descending).ToList();

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = result });
    }
    
    [ApiHandler("/unityEditors/supportedInfo")]
    static Task<IApiResponse> HandleGetSupportedUnityEditors(HttpListenerRequest request)
    {
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = new SupportedUnityVersionsResponse
        {
            supported = UnityEditorList.SupportedUnityVersions.OrderByDescending(v => v).ToList(),
            recommended = UnityEditorList.RecommendedUnityVersion
        }});
    }

    [ApiHandler("/unityEditors/hasSupportedEditor")]
    static Task<IApiResponse> HandleGetHasSupportedEditor(HttpListenerRequest request)
    {
        // Only the boolean is returned; the editor that was found is thrown away.
        var hasSupportedEditor = UnityEditorList.TryFindValidUnityEditor(out _);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = hasSupportedEditor });
    }

    [ApiHandler("/unityEditors/hasRecommendedEditor")]
    static Task<IApiResponse> HandleGetHasRecommendedEditor(HttpListenerRequest request)
    {
        // The list is refreshed first so an editor installed since the last scan counts. Matching
        // is by exact version string.
        UnityEditorList.RefreshEditorList();
        var hasRecommendedEditor =
            VCCDatabase.Instance.UnityVersionCollection.Exists(v =>
                v.Version == UnityEditorList.RecommendedUnityVersion);
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = hasRecommendedEditor });
    }

    [ApiHandler("/unityEditors/version")]
    static Task<IApiResponse> HandleGetUnityVersionFromPath(HttpListenerRequest request)
    {
        var path = request.QueryString.Get("path");
        // The path must name an existing file, so a directory or an empty value fails before any
        // parsing is tried.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Task.FromResult((IApiResponse)new ApiError
                { success = false, error = "File not found", data = "Did not find a valid editor at " + path });
        }
        // A parse that succeeds but gives an empty version is still treated as failure.
        if (!UnityEditorList.TryGetVersionFromPath(path, out var version) || string.IsNullOrWhiteSpace(version))
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Failed to parse version",
                data = "Failed to get version for Unity Editor at " + path
            });
        }
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = version });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors/preferred")]
    static async Task<IApiResponse> HandleSetPreferredUnityEditor(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<SetPreferredUnityVersionRequest>(request.InputStream);

        // Get build
        var build =
            VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Path == body!.path);
        if (build == null)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to set preferred Unity version",
                data = "Could not find saved Unity version at " + body.path + ". Add it to the list of Unity versions first"
            };
        }

        // For example, build "2022.3.6f1" gives "2022", which must equal majorVersion "2022".
        // Setting "2019" to a 2022 editor is refused.
        if (build.Version.Split('.')[0] != body.majorVersion)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to set preferred Unity version",
                data = $"Cannot set preferred Unity version for {body.majorVersion} to {body.path} because the major version does not match"
            };
        }
        
        // Set preferredUnityEditor
        var settings = Settings.Load();
        // Settings may not have the map yet, so it is created before the write.
        settings.preferredUnityEditors ??= new Dictionary<string,string>();
        // One preferred editor per major version: a new choice replaces the old one for the same
        // key.
        settings.preferredUnityEditors[body.majorVersion] = body.path;
        settings.Save();
        
        return new ApiResult { success = true, data = "Set preferred Unity version for " + body.majorVersion + " to " + body.path };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/unityEditors")]
    static async Task<IApiResponse> HandleAddUnityEditor(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<AddUnityVersionRequest>(request.InputStream);
        // Counts as a duplicate if either the version or the path is already stored, so two
        // installs of the same version at different paths cannot both be added here.
        if (VCCDatabase.Instance.UnityVersionCollection.Exists(v =>
                v.Version == body!.unityVersion || v.Path == body.unityPath))
        {
            return new ApiError
            {
                success = false,
                error = "Editor Already Added",
                data = $"Unity Editor {body.unityVersion} at {body.unityPath} already exists in the VCC"
            };
        }

        VCCDatabase.Instance.UnityVersionCollection.Insert(
            new UnityVersion(body.unityPath, body.unityVersion, false));

        return new ApiResult { success = true, data = "Added Unity version: " + body.unityVersion + " at " + body.unityPath };
    }

    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/unityEditors")]
    static async Task<IApiResponse> HandleRemoveUnityEditor(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<RemoveUnityVersionRequest>(request.InputStream, ApiServer.JsonOptions);
        // Uses ApiServer.JsonOptions because the id is looked up with FindById.
        var build = VCCDatabase.Instance.UnityVersionCollection.FindById(body!.id);
        if (build == null)
        {
            return new ApiError
            {
                success = false,
                error = "Editor not found",
                data = "Could not find Unity Editor with the given ID"
            };
        }

        var settings = Settings.Load();
        // Finds the first major-version key whose preferred path is this editor's path, so the
        // preference does not outlive the editor. Only that one key is removed.
        var preferredEditorKey = settings.preferredUnityEditors.FindFirstKeyByValue(build.Path);
        if (!string.IsNullOrWhiteSpace(preferredEditorKey))
        {
            settings.preferredUnityEditors.Remove(preferredEditorKey);
        }
        // Settings are saved even when no preference changed, and before the database delete. A
        // failed delete below still leaves the preference removed.
        settings.Save();

        // The result of LiteDB's Delete decides success, so a record removed by something else
        // between the lookup and here ends in the error branch.
        if (VCCDatabase.Instance.UnityVersionCollection.Delete(body.id))
            return new ApiResult
            {
                success = true,
                data = "Removed Unity Version " + build.Version + " from the VCC"
            };

        return new ApiError
        {
            success = false,
            error = "Something went wrong",
            data = "Failed to remove Unity Version " + build.Version + " from the VCC"
        };
    }

    #endregion

    #region Templates

    [ApiHandler("/templates")]
    static Task<IApiResponse> HandleGetTemplatesList(HttpListenerRequest request)
    {
        var templatePaths = Templates.GetAllTemplates();
        // Manifests are matched to paths by index, so the two lists are expected to be the same
        // length and in the same order.
        var manifests = Templates.GetManifestsForTemplates(templatePaths);
        var templateResponseObjects = new List<TemplateResponseObject>();

        for (int i = 0; i < templatePaths.Count; ++i)
        {
            templateResponseObjects.Add(new TemplateResponseObject
            {
                manifest = manifests[i],
                path = templatePaths[i]
            });
        }

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = templateResponseObjects });
    }
    
    #endregion

    #region Platform

    [ApiHandler("/info/platform")]
    static Task<IApiResponse> HandleGetPlatformInfo(HttpListenerRequest request)
    {
        // Defaults to "win" and changes only when Linux or macOS is detected, so any other
        // platform is also reported as "win".
        var platform = "win";
        if (CoreUtilities.OperatingSystem.IsLinux()) platform = "linux";
        else if (CoreUtilities.OperatingSystem.IsMacOS()) platform = "mac";
        return Task.FromResult((IApiResponse)new ApiResult
        {
            success = true, data = new
            {
                platform,
                MaxPathLength = CoreUtilities.OperatingSystem.GetMaxPathLength(),
                CoreUtilities.OperatingSystem.DirectorySeparator,
                CoreUtilities.OperatingSystem.EOL
            }
        });
    }

    #endregion

    #region Project creation

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/validatePath")]
    static async Task<IApiResponse> HandleValidateProjectPath(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<ValidateProjectPathRequest>(request.InputStream);
        // A body that is JSON null deserializes to null and is reported as a missing path instead
        // of throwing.
        if (body == null)
        {
            return new ApiError
            {
                success = false,
                error = "Path not provided",
                data = "Could not validate project path. Path not provided"
            };
        }
        
        // Checks the folder and name together; the full validation result is returned as data
        // whether it passes or fails, so the caller can show its details.
        var projectPathValidationResult = CoreUtilities.ValidateProjectPath(body.projectFolder, body.projectName);
        if (!projectPathValidationResult.isValid)
        {
            return new ApiError
            {
                success = false,
                error = "Project path is invalid",
                data = projectPathValidationResult
            };
        }

        return new ApiResult { success = true, data = projectPathValidationResult };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects")]
    static async Task<IApiResponse> HandleCreateProject(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<CreateProjectRequest>(request.InputStream);
        
        // The template must match one of the known template paths exactly as a string, so a
        // differently formatted path to the same folder is refused.
        if (!Templates.GetAllTemplates().Contains(body!.templatePath))
        {
            return new ApiError
            {
                error = "Template not found",
                data = "The requested template at $" + body.templatePath + " was not found"
            };
        }
        
        // Check if the path is valid
        var projectPathValidationResult = CoreUtilities.ValidateProjectPath(body.projectPath);
        if (!projectPathValidationResult.isValid)
        {
            return new ApiError
            {
                success = false,
                error = "Project path is invalid",
                data = projectPathValidationResult
            };
        }

        // From here on only the sanitized path is used, both for creation and for the record and
        // message data.
        var path = projectPathValidationResult.sanitizedPath!;

        // Run the task to create the project
        _ = Task.Run(async () =>
        {
            try
            {
                if (await Templates.CreateProjectFromTemplate(path, body.templatePath))
                {
                    var response = new Dictionary<string, string>
                    {
                        { "status", "complete" },
                        { "message", "Project created successfully" },
                        { "path", path }
                    };
                    
                    // Add project to the database
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert(new Project(path));
                    // The project is added to settings as well as to the database, so the two
                    // lists stay in step.
                    Settings.Load().AddProject(path);
                    if (projectId != null) response.Add("id", projectId.AsObjectId?.ToString() ?? "");
                    
                    var creationSuccessResponse = new ApiResult { success = true, data = response };
                    var message = new WSMessage { messageType = "createProject", data = creationSuccessResponse };
                    await Program.Server.SendWSMessage(message);
                    return;
                }

                // Project creation failed
                var errorData = new Dictionary<string, string>
                {
                    { "status", "failed" },
                    { "message", "Project creation failed, check the logs for more information" }
                };

                var creationErrorResponse = new ApiError { error = "Failed to create a project", data = errorData };
                var messageError = new WSMessage { messageType = "createProject", data = creationErrorResponse };
                await Program.Server.SendWSMessage(messageError);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the client gets the same generic
                // failure as when creation returns false.
                VRCLibLogger.LogError(e.Message);
                var errorData = new Dictionary<string, string>
                {
                    { "status", "failed" },
                    { "message", "Project creation failed, check the logs for more information" }
                };

                var creationErrorResponse = new ApiError { error = "Failed to create a project", data = errorData };
                var messageError = new WSMessage { messageType = "createProject", data = creationErrorResponse };
                await Program.Server.SendWSMessage(messageError);
            }
        });

        return new ApiResult
        {
            success = true,
            data = new Dictionary<string, string>
            {
                { "status", "creating" },
                { "message", "Project creation started" },
                { "path", path }
            }
        };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/favorite")]
    static Task<IApiResponse> HandleSetProjectFavorite(HttpListenerRequest request)
    {
        // Unlike most POST handlers, the id comes from the query string, not the body.
        var projectId = request.QueryString.Get("projectId");
        
        if (string.IsNullOrWhiteSpace(projectId))
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "Project id not provided" });

        var project = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (project == null)
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "Project not found" });

        // Toggles the flag, so two calls give back the original value; the updated project is
        // returned.
        project.Favorite = !project.Favorite;
        
        VCCDatabase.Instance.ProjectsCollection.Update(project);
        
        return Task.FromResult((IApiResponse)new ApiResult
        {
            success = true,
            data = project
        });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/existing")]
    static async Task<IApiResponse> HandleAddExistingProject(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<AddExistingProjectRequest>(request.InputStream);
        
        // Path checks are exact string comparisons: the folder must exist, and the same path
        // string must not already be in the database.
        if (!Directory.Exists(body!.projectPath))
        {
            return new ApiError
            {
                error = "Project path not found",
                data = "The requested project path at $" + body.projectPath + " was not found"
            };
        }

        if (VCCDatabase.Instance.ProjectsCollection.Exists(p => p.Path == body.projectPath))
        {
            return new ApiError
            {
                error = "Project was already added",
                data = "Project was already added: " + body.projectPath
            };
        }

        var project = new UnityProject(body.projectPath);
        // A folder that is not a Unity project is not rejected outright; its immediate subfolders
        // are searched instead.
        if (!project.valid)
            return HandleAddExistingProjectsInSubfolders(body.projectPath);

        // Converts the opened UnityProject back into a database record and adds it to settings
        // too.
        VCCDatabase.Instance.ProjectsCollection.Insert((Project)project);
        Settings.Load().AddProject(body.projectPath);

        // Substring match on the base directory. A project inside the install folder is still
        // added, but a warning alert is pushed over WebSocket.
        if (body.projectPath.Contains(AppContext.BaseDirectory))
        {
            await Program.Server.SendWSMessage(new WSMessage
            {
                messageType = "alert",
                data = new AlertMessage
                {
                    type = AlertMessageType.Warning,
                    title = "Warning: Project in installation folder",
                    description =
                        "You just added a project inside the Creator Companion's installation folder.\n" +
                        "This is not recommended. The Creator Companion may delete your folder when updating.\n\n" +
                        "Please move your project to a different location to reduce the risk of data loss.\n" +
                        "After moving your project, please add it to the Creator Companion again.",
                    learnMoreShown = false
                }
            });
        }

        return new ApiResult { success = true, data = "Added project " + body.projectPath };
    }

    /// <summary>
    /// Looks one level down only. Subfolders that are links are skipped, non-project folders are
    /// ignored, and new projects are added to both the database and settings.
    /// </summary>
    static IApiResponse HandleAddExistingProjectsInSubfolders(string projectPath)
    {
        // Check subfolders to see if they are Unity Projects
        // Limit it to only one folder deep
        var projectDirectory = new DirectoryInfo(projectPath);
        var subFolders = projectDirectory.GetDirectories();
        // An empty folder cannot hold projects, so it fails with a message naming the path.
        if (subFolders.Length == 0)
        {
            return new ApiError
            {
                error = "Invalid project",
                data = "The requested project path is not a valid Unity project and has no subfolders to check for additional projects: $" +
                 projectPath
            };
        }

        VRCLibLogger.LogInfo("Checking subfolders for Unity Projects: " + projectPath);
        
        var settings = Settings.Load();
        var addedProjects = new List<string>();
        var alreadyExistingProjects = new List<string>();
        foreach (var subFolder in subFolders)
        {
            // Skip junctions, SymbolicLink, or Mountpoints
            if (subFolder.LinkTarget != null) continue;
            
            var subFolderPath = subFolder.FullName;
            // Skip if not a Unity Project
            if (!Utilities.FolderIsUnityProject(subFolderPath)) continue;
            // Skip if already a project
            if (VCCDatabase.Instance.ProjectsCollection.Exists(p => p.Path == subFolderPath))
                alreadyExistingProjects.Add(subFolderPath);
            else
            {
                addedProjects.Add(subFolderPath);
                VCCDatabase.Instance.ProjectsCollection.Insert(new Project(subFolderPath));
            }

            // Runs for both new and already listed projects, so a project that was in the database
            // but missing from settings is put back in settings.
            settings.AddProject(subFolderPath);
        }

        // Outcome order: any new project means success. For example, three subfolders with one new
        // project and one already listed give "Added 1 Projects.". Otherwise known-only results
        // become an error, and no projects at all gives the invalid-project error.
        if (addedProjects.Count > 0)
        {
            return new ApiResult
            {
                success = true,
                data = $"Added {addedProjects.Count} Projects."
            };
        }
        if (alreadyExistingProjects.Count > 0)
        {
            return new ApiError
            {
                error = alreadyExistingProjects.Count == 1 ? "Project was already added" : "All projects were already added",
                data = $"{alreadyExistingProjects.Count} projects were already in the list."
            };
        }
        return new ApiError
        {
            error = "Invalid project",
            data = "The requested project path is not a valid Unity project: " + projectPath
        };
    }

    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/projects")]
    static async Task<IApiResponse> HandleRemoveProject(HttpListenerRequest request)
    {
        // Uses ApiServer.JsonOptions for the id, like the other FindById lookups.
        var body = await JsonSerializer.DeserializeAsync<RemoveProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        var project = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
        if (project == null)
        {
            return new ApiError
            {
                success = false,
                error = "Failed to find project",
                data = "Project not found"
            };
        }

        // Only the database record and the settings entry are removed; this code touches no files
        // on disk.
        VCCDatabase.Instance.ProjectsCollection.Delete(project.ProjectId);
        var settings = Settings.Load();
        settings.RemoveProject(project.Path);
        return new ApiResult
        {
            success = true,
            data = "Removed project " + project.Path
        };
    }

    [ApiHandler("/projects/open")]
    static Task<IApiResponse> HandleGetOpenProjects(HttpListenerRequest request)
    {
        // Lists the values of the server's connectedProjects map, which the 2019-to-2022 migration
        // also checks by project path.
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = Program.Server.connectedProjects.Values.ToList() });
    }
    
    #endregion
    
    #region Project features

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/manifest")]
    static async Task<IApiResponse> HandleGetManifest(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<ProjectManifestRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
            if (dbProject == null)
            {
                return new ApiError
                {
                    error = "Failed to find project",
                    data = "Project not found"
                };
            }
        
            // Explicit conversion from the stored record to a UnityProject that reads the project
            // folder.
            var project = (UnityProject)dbProject;

            if (!project.valid)
            {
                // A project that fails validation is removed from both the database and settings,
                // as with backups.
                VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
                var settings = Settings.Load();
                settings.RemoveProject(dbProject.Path);
        
                return new ApiError
                {
                    error = "Invalid project path",
                    data = "The project path " + dbProject.Path + " does not contain a valid unity project"
                };
            }
            var dependencies = project.VPMProvider.GetAll();
            var unityVersions = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();
            // The record is refreshed in memory and its editor status checked; it is not written
            // back to the database here.
            dbProject.UpdateFromUnityProject(project);
            dbProject.CheckInstalledUnityVersion(unityVersions);
        
            var response = new ProjectManifestResponse
            {
                project = dbProject,
                dependencies = dependencies
            };
        
            return new ApiResult
            {
                success = true,
                data = response
            };
        }
        catch (Exception e)
        {
            // Any failure while reading the project or its manifest becomes an error whose data is
            // the exception message.
            return new ApiError { error = "Failed to get project manifest", data = e.Message };
        }
    }

    /// <summary>
    /// Hides packages that the project's installed packages declare as legacy. If package A's
    /// manifest lists legacyPackages ["X"], offered [X, Y] becomes [Y]. A null or invalid project
    /// returns the list unchanged.
    /// </summary>
    private static List<IVRCPackage> FilterLegacyPackages(Project? dbProject, List<IVRCPackage> packages)
    {
        if (dbProject == null) return packages;
        var project = (UnityProject)dbProject;
        if (!project.valid) return packages;
        // Reads the packages installed in the project, not the offered list, to collect the legacy
        // ids.
        var manifestPackages = project.VPMProvider.GetAll();
        var legacyPackages = new List<string>();
        foreach (var manifestPackage in manifestPackages)
        {
            // Only full package manifests carry legacyPackages; other IVRCPackage kinds add
            // nothing.
            if (manifestPackage is VRCPackageManifest manifest && manifest.legacyPackages != null)
            {
                legacyPackages.AddRange(manifest.legacyPackages);
            }
        }

        // Builds a new list, so the caller's list is not changed.
        return packages.Where(p => !legacyPackages.Contains(p.Id)).ToList();
    }

    /// <summary>
    /// Get the list of packages from the official VPM repository for the app
    /// </summary>
    /// <example>http://localhost:{port}/api/packages/official</example>
    [ApiHandler("/packages/official")]
    static Task<IApiResponse> HandleGetOfficialPackages(HttpListenerRequest request)
    {
        // Don't return stale packages
        if (Repos.Official is VPMPackageProvider p) p.Refresh();
        // Without an "id" query parameter the full list is returned, with no legacy filtering.
        var packages = Repos.Official.GetAll();

        var projectId = request.QueryString.Get("id");
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            // The id must parse as an ObjectId. An id with no matching project gives null, and
            // FilterLegacyPackages then returns the list as it was.
            packages = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), packages);
        }
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = packages });
    }

    /// <summary>
    /// Get the list of packages from the curated VPM repository for the app
    /// </summary>
    /// <example>http://localhost:{port}/api/packages/curated</example>
    [ApiHandler("/packages/curated")]
    static Task<IApiResponse> HandleGetCuratedPackages(HttpListenerRequest request)
    {
        // Don't return stale packages
        if (Repos.Curated is VPMPackageProvider p) p.Refresh();
        // Same flow as the official list: refresh when the provider supports it, then filter by
        // project if an id is given.
        var packages = Repos.Curated.GetAll();
        var projectId = request.QueryString.Get("id");
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            packages = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), packages);
        }

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = packages });
    }

    [ApiHandler("/packages/user")]
    static Task<IApiResponse> HandleGetUserPackages(HttpListenerRequest request)
    {
        // Get all the local files the user has added
        var userRepos = Repos.User.ToList();
        var userPackages = new List<IVRCPackage>();
        foreach (var userRepo in userRepos)
        {
            if (userRepo is not LocalFolderPackageProvider) continue;
            userPackages.AddRange(userRepo.GetAll());
        }
        var projectId = request.QueryString.Get("id");
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            userPackages = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), userPackages);
        }
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = userPackages });
    }
    
    [ApiHandler("/packages/repos")]
    static Task<IApiResponse> HandleGetPackageRepos(HttpListenerRequest request)
    {
        // Reverses the local-folder filter used for user packages: only remote VPM repos are
        // listed, by their repo listing object.
        var userRepos = Repos.User.ToList();
        var repos = new List<VRCRepoList>();
        foreach (var repo in userRepos)
        {
            if (repo is not VPMPackageProvider vpmProvider) continue;
            repos.Add(vpmProvider.Repo);
        }
        
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = repos });
    }
    
    [ApiHandler(ApiHandler.HttpMethod.POST, "/packages/repos")]
    static async Task<IApiResponse> HandleAddPackageRepo(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<AddPackageRepoRequest>(request.InputStream);
        // An empty or whitespace URL is refused before parsing.
        if (string.IsNullOrWhiteSpace(body!.url))
        {
            return new ApiError { success = false, error = "No URL provided", data = "You need to provide a URL to add a repo" };
        }

        Uri repoUri;
        try
        {
            // Any parse exception is logged as a warning and reported as an invalid URL.
            repoUri = new Uri(body.url);
        }
        catch (Exception e)
        {
            VRCLibLogger.LogWarning("Failed to parse repo url URL: " + e.Message);
            return new ApiError { success = false, error = "Invalid URL", data = "The provided URL is not valid" };
        }

        // AddRepo's boolean decides the result; the reason for a failure is only in the logs.
        if (Repos.AddRepo(repoUri, body.headers))
        {
            // The analytics event is sent only when community repo tracking is on. It records the
            // URL and whether a non-empty header set was given, never the header values.
            if (Settings.Load().trackCommunityRepos)
            {
                Analytics.Amplitude.Send("VCC_AddRepo", new Dictionary<string, object>
                {
                    { "url", repoUri.ToString() },
                    { "usingHeaders", body.headers != null ? body.headers.Count > 0  : false}
                });
            }

            return new ApiResult { success = true, data = $"Added repo {repoUri}" };
        }

        return new ApiError { success = false, error = "Failed to add repo", data = $"Failed to add repo {repoUri}, check the logs for more details" };
    }

    [ApiHandler("/packages/repos/info")]
    static async Task<IApiResponse> HandleGetRepoInfo(HttpListenerRequest request)
    {
        var url = request.QueryString["url"];
        // Headers arrive as one comma-separated "headers[]" value of name:value pairs, such as
        // "X-Key:abc,X-Id:1".
        var rawHeaders = request.QueryString["headers[]"];
        var headers = new Dictionary<string, string>();

        if (!string.IsNullOrWhiteSpace(rawHeaders))
        {
            var headerList = rawHeaders.Split(',');
            foreach (var header in headerList)
            {
                var headerSplit = header.Split(':');
                // A pair is kept only if splitting on ':' gives exactly two parts.
                // "Authorization:Bearer a:b" splits into three and is dropped. Dictionary.Add
                // throws on a repeated header name.
                if (headerSplit.Length == 2) {
                    headers.Add(headerSplit[0], headerSplit[1]);
                }
            }
        }

        // The headers are parsed before the URL is checked, so a repeated header name throws even
        // when the URL is missing.
        if (string.IsNullOrWhiteSpace(url))
        {
            return new ApiError { success = false, error = "No URL provided", data = "You need to provide a URL to get repo info" };
        }

        Uri repoUri;
        try
        {
            repoUri = new Uri(url);
        }
        catch (Exception)
        {
            return new ApiError { success = false, error = "Bad URL provided", data = "The provided URL is not valid: " + url};
        }

        // Fetches the listing directly from the URL without adding it. A null result covers both
        // an unreachable URL and content that is not a listing.
        var repoList = await VPMPackageProvider.GetRepoList(repoUri, headers);
        if (repoList == null)
        {
            return new ApiError { success = false, error = "Failed to load repo", data = $"Failed to load repository data from {url}. The URL is invalid or does not contain a valid repository listing." };
        }
        
        return new ApiResult { success = true, data = repoList };
    }

    [ApiHandler("/packages/repos/exists")]
    static Task<IApiResponse> HandleGetRepoExists(HttpListenerRequest request)
    {
        var url = request.QueryString["url"];
        if (string.IsNullOrWhiteSpace(url))
        {
            return Task.FromResult((IApiResponse)new ApiError
                { success = false, error = "No URL provided", data = "You need to provide a URL to check if the repo is already added" });
        }
        
        // Only absolute URIs count here, so a relative value is reported as a bad URL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var repoUri))
        {
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "Bad URL provided", data = "The provided URL is not valid: " + url });
        }

        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = Repos.UserRepoExists(repoUri) });
    }

    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/packages/repos")]
    static async Task<IApiResponse> HandleDeletePackageRepo(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<DeleteRepoRequest>(request.InputStream);
        // Deletion is by repo id, not URL; RemoveRepo's boolean decides the result.
        if (string.IsNullOrWhiteSpace(body!.repoId))
        {
            return new ApiError { success = false, error = "No repo ID provided", data = "You need to provide a repo ID to delete a repo" };
        }

        if (Repos.RemoveRepo(body.repoId))
        {
            return new ApiResult { success = true, data = $"Successfully deleted repo with ID {body.repoId}" };
        }
        
        return new ApiError { success = false, error = "Failed to delete repo", data = $"Failed to delete repo, see logs for more information. Repo ID: {body.repoId}" };
    }

    /// <summary>
    /// Get packages filtered by repos
    /// </summary>
    [ApiHandler("/packages/repos/packages")]
    static Task<IApiResponse> HandleGetRepoPackages(HttpListenerRequest request)
    {
        // Get the query strings as a list of repos
        var repoId = request.QueryString["repo"];
        // Repo ids can come as a single "repo" value, a comma-separated "repos[]" list, or both.
        // "repo=a&repos[]=b,c" gives [a, b, c].
        var repoList = request.QueryString["repos[]"];
        var filteredRepos = new List<string>();
        if (!string.IsNullOrWhiteSpace(repoId))
        {
            filteredRepos.Add(repoId);
        }

        if (!string.IsNullOrWhiteSpace(repoList))
        {
            var repoIds = repoList.Split(',');
            // Duplicate ids are not removed, so naming the same repo twice adds its packages
            // twice.
            filteredRepos.AddRange(repoIds);
        }

        var repoPackages = new List<IVRCPackage>();
        foreach (var targetRepo in filteredRepos)
        {
            // Ids that match no repo are skipped without error.
            VPMPackageProvider? repo = Repos.GetRepo(targetRepo);
            if (repo != null) {
                // Null entries from a repo are dropped before packages are combined.
                repoPackages.AddRange(repo.GetAll().Where(p => p != null));
            }
        }

        var projectId = request.QueryString.Get("id");
        if (!string.IsNullOrWhiteSpace(projectId))
        {
            // When an id is given, legacy filtering is applied to the combined list of all the
            // repos asked for.
            repoPackages = FilterLegacyPackages(VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId)), repoPackages);
        }
        
        // Return
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = repoPackages });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/packages")]
    static async Task<IApiResponse> HandleAddPackage(HttpListenerRequest request)
    {
        // JsonOptions are needed for the projectId used with FindById.
        var body = await JsonSerializer.DeserializeAsync<AddPackageRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            // Get project
            var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.projectId);
            if (dbProject == null)
            {
                return new ApiError
                {
                    success = false,
                    error = "Failed to find project",
                    data = "Project not found"
                };
            }

            // Add package
            if (!((UnityProject)dbProject).AddVPMPackage(
                    body.packageId,
                    body.version,
                    null))
            {
                throw new Exception("AddVPMPackage failed");
            }

            VRCLibLogger.LogInfo("Added package " + body.packageId + " to project " + dbProject.Path);
            // Analytics is sent for packages in the official or curated lists, and for any package
            // when community tracking is on.
            if (Repos.Official.HasPackage(body.packageId) ||
                Repos.Curated.HasPackage(body.packageId) ||
                Settings.Load().trackCommunityRepos)
            {
                Analytics.Amplitude.Send("VCC_AddPackage", new Dictionary<string, object>
                {
                    { "packageId", body.packageId },
                    { "packageVersion", body.version }
                });
            }

            // The last-modified stamp is updated on the loaded record only.
            dbProject.UpdateLastModified();
            return new ApiResult { success = true, data = $"Package {body.packageId}@{body.version} added successfully" };
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e.Message);
            return new ApiError
                { success = false, error = "Failed to add package " + body.packageId + "@" + body.version, data = e.Message };
        }
    }

    [ApiHandler(ApiHandler.HttpMethod.DELETE, "/projects/packages")]
    static async Task<IApiResponse> HandleRemovePackage(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<RemovePackageRequest>(request.InputStream, ApiServer.JsonOptions);
        try
        {
            // Get project
            var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.projectId);
            if (dbProject == null)
            {
                return new ApiError
                {
                    success = false,
                    error = "Failed to find project",
                    data = "Project not found"
                };
            }
            // Remove package
            if (!((UnityProject)dbProject).RemoveVPMPackage(body.packageId))
            {
                throw new Exception("RemoveVPMPackage failed");
            }

            VRCLibLogger.LogInfo("Removed package " + body.packageId + " from project " + dbProject.Path);
            dbProject?.UpdateLastModified();
            return new ApiResult { success = true, data = "Package " + body.packageId + " removed successfully" };
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError(e.Message);
            return new ApiError
            {
                success = false,
                error = "Failed to remove package " + body.packageId,
                data = e.Message
            };
        }
    }
    
    [ApiHandler("/projects/packages/changes")]
    static Task<IApiResponse> HandleGetProjectPackageChanges(HttpListenerRequest request)
    {
        // All three query values are required: projectId, packageId and packageVersion.
        var projectId = request.QueryString["projectId"];
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "No project path provided", data = "You need to provide a project id to check for package changes" });
        }
        
        var packageId = request.QueryString["packageId"];
        var version = request.QueryString["packageVersion"];
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(version))
        {
            return Task.FromResult((IApiResponse)new ApiError { success = false, error = "No package ID or Version provided", data = "You need to provide a package ID or Version to check for package changes" });
        }
        
        // Get project
        var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(new ObjectId(projectId));
        if (dbProject == null)
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "Failed to find project",
                data = "Project not found"
            });
        }
        
        // Returns what installing the given package version would change in the project, without
        // applying it.
        var changes = ((UnityProject)dbProject).GetPackageChanges(packageId, version);
        
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = changes });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/backup")]
    static async Task<IApiResponse> HandleBackupProject(HttpListenerRequest request)
    {
        // JsonOptions are needed for the id used with FindById.
        var body = await JsonSerializer.DeserializeAsync<BackupProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
        if (dbProject == null)
        {
            return new ApiError
            {
                success = false,
                error = "Project not found",
                data = "Project not found"
            };
        }

        var project = (UnityProject)dbProject;

        if (!project.valid)
        {
            // As in the manifest handler, an invalid project is removed from both the database and
            // settings before the error is returned.
            VCCDatabase.Instance.ProjectsCollection.Delete(dbProject.ProjectId);
            var settings = Settings.Load();
            settings.RemoveProject(dbProject.Path);
            
            return new ApiError
            {
                error = "Invalid project path",
                data = "The project path " + dbProject.Path + " does not contain a valid unity project"
            };
        }
        
        // Run the task to backup the project
        _ = Task.Run(async () =>
        {
            var backupResult = await project.MakeBackup();
            // Item1 of the tuple from MakeBackup is the success flag; the other items are not
            // used.
            if (backupResult.Item1)
            {
                var backupSuccessResponse = new ApiResult
                {
                    success = true,
                    data = new Dictionary<string, string>
                    {
                        { "status", "complete" },
                        { "message", "Project backup completed" }
                    }
                };
                var message = new WSMessage { messageType = "backupProject", data = backupSuccessResponse };
                await Program.Server.SendWSMessage(message);
                return;
            }

            // Backup failed
            var errorData = new Dictionary<string, string>
            {
                { "status", "failed" },
                { "message", "Project backup failed, check the logs for more information" }
            };

            var backupErrorResponse = new ApiError { error = "Failed to backup a project", data = errorData };
            var messageError = new WSMessage { messageType = "backupProject", data = backupErrorResponse };
            await Program.Server.SendWSMessage(messageError);
        });

        return new ApiResult
        {
            success = true,
            data = new Dictionary<string, string>
            {
                { "status", "backing up" },
                { "message", "Project backup started" }
            }
        };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/legacy")]
    static async Task<IApiResponse> HandleMigrateLegacyProject(HttpListenerRequest request)
    {
        var body =
            await JsonSerializer.DeserializeAsync<MigrateProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
        if (dbProject == null)
        {
            return new ApiError
            {
                success = false,
                error = "Project not found",
                data = $"The requested project with ID {body.id} was not found"
            };
        }

        // Unlike backup, an invalid project here is left in the database and only an error is
        // returned.
        if (!((UnityProject)dbProject).valid)
        {
            return new ApiError
            {
                error = "Invalid project path",
                data = "The project path " + dbProject.Path + " does not contain a valid unity project"
            };
        }

        // Runs in the background and reports through WebSocket "migrateProject" messages.
        _ = Task.Run(async () =>
        {
            // inPlace decides whether the old project is converted where it is or a new copy is
            // made; a null result means failure.
            var migratedProject = await UnityProject.MigrateLegacyProject(dbProject.Path, body.inPlace);
            if (migratedProject != null)
            {
                var response = new Dictionary<string, string>
                {
                    { "status", "complete" },
                    { "message", "Project migration completed" },
                    { "migratedPath", migratedProject.Path }
                };

                // A copy becomes a new project record and settings entry with its own id. An
                // in-place migration reuses the existing id.
                if (!body.inPlace)
                {
                    // Add project to the database
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert(new Project(migratedProject.Path));
                    Settings.Load().AddProject(migratedProject.Path);
                    if (projectId != null) response.Add("id", projectId.AsObjectId?.ToString() ?? "");
                }
                else
                {
                    response.Add("id", dbProject.ProjectId?.ToString() ?? "");
                }

                var creationSuccessResponse = new ApiResult { success = true, data = response };
                var message = new WSMessage { messageType = "migrateProject", data = creationSuccessResponse };
                await Program.Server.SendWSMessage(message);
                return;
            }

            // Project migration failed
            var errorData = new Dictionary<string, string>
            {
                { "status", "failed" },
                { "message", "Project migration failed, check the logs for more information" }
            };

            var creationErrorResponse = new ApiError { error = "Failed to migrate a project", data = errorData };
            var messageError = new WSMessage { messageType = "migrateProject", data = creationErrorResponse };
            await Program.Server.SendWSMessage(messageError);
        });

        return new ApiResult
        {
            success = true,
            data = new Dictionary<string, string>
            {
                { "status", "migrating" },
                { "message", "Project migration started" }
            }
        };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/2019to2022")]
    static async Task<IApiResponse> HandleMigrate2019ProjectTo2022(HttpListenerRequest request)
    {
        var body =
            await JsonSerializer.DeserializeAsync<MigrateProjectRequest>(request.InputStream, ApiServer.JsonOptions);
        var dbProject = VCCDatabase.Instance.ProjectsCollection.FindById(body!.id);
        if (dbProject == null)
        {
            return new ApiError
            {
                success = false,
                error = "Project not found",
                data = $"The requested project with ID {body.id} was not found"
            };
        }

        if (!((UnityProject)dbProject).valid)
        {
            return new ApiError
            {
                error = "Invalid project path",
                data = "The project path " + dbProject.Path + " does not contain a valid unity project"
            };
        }

        // The target editor must already be stored with the exact requested version, because it is
        // used to open the migrated project.
        var dbEditor =
            VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == body!.version);
        if (dbEditor == null)
        {
            return new ApiError
            {
                success = false,
                error = "Unity version not found",
                data = $"The requested Unity version {body.version} was not found"
            };
        }

        // Background flow: migrate files, send progress, check for cancellation, open the project
        // in the target editor, then wait for it to connect or exit.
        _ = Task.Run(async () =>
        {
            UnityProject? result = null;
            try
            {
                result = await UnityProject.Migrate2019ProjectTo2022(dbProject.Path, body.inPlace);
            } 
            catch (Exception e)
            {
                // Exceptions are logged and leave result null, which goes to the generic failure
                // message at the end.
                VRCLibLogger.LogError(e.Message);
            }

            if (result != null)
            {
                await Program.Server.SendWSMessage(new WSMessage
                {
                        messageType = "migrateProject",
                        data = new ApiResult
                        {
                            success = true,
                            data = new Dictionary<string, string>
                            {
                                { "status", "migrating" },
                                { "message", "Launching Unity to finalize migration" },
                                { "migratedPath", result.Path },
                            }
                        }
                    }
                    );

                // Check if the migration was canceled
                if (UnityProject.UnityVersionMigrationCancellationSource.IsCancellationRequested)
                {
                    var cancelData = new ApiError
                    {
                        error = "Migration Canceled",
                        data = new Dictionary<string, string>
                        {
                            { "status", "failed" },
                            { "message", "Project migration canceled" },
                        }
                    };
                
                    await Program.Server.SendWSMessage(new WSMessage
                    {
                        messageType = "migrateProject",
                        data = cancelData
                    });
                    return;
                }
                
                VRCLibLogger.LogInfo($"Launching Unity {dbEditor.Version} to finalize migration");
                VPMProjectManifest.DeleteLegacyPackageFolders(result.Path);
                // processWait reports whether the project was opened; process is used below
                // whether or not that succeeded.
                var processWait = UnityEditorControl.OpenProject(result.Path, out var process,
                    dbEditor.Path);
                // A process that is still running is recorded under the project path so the
                // processes endpoints can list or close it. Dictionary.Add throws if that path is
                // already recorded.
                if (!process.HasExited)
                {
                    // If it did launch, add it to the spawned processes
                    lock (Instances.SpawnedProcesses)
                    {
                        Instances.SpawnedProcesses.Add(result.Path, process);
                    }
                }

                if (!processWait)
                {
                    VRCLibLogger.LogError(
                        $"Failed to open project with Unity {dbEditor.Version} to finalize migration");
                    await Program.Server.SendWSMessage(new WSMessage
                    {
                        messageType = "migrateProject",
                        data = new Dictionary<string, string>
                        {
                            { "status", "failed" },
                            { "message", "Project migration failed, check the logs for more information" }
                        }
                    });
                    return;
                }

                // If the process needs to be launched, wait for it to be done
                VRCLibLogger.LogInfo($"Wait for Unity {dbEditor.Version} to finalize migration");
                var projectFinishedMigrating = false;
                // Polls once a second. It stops with success when the migrated project's path
                // shows up in connectedProjects, or without success when the editor process exits
                // first. There is no other timeout.
                await Task.Run(async () =>
                {
                    while (true)
                    {
                        await Task.Delay(1000);
                        // Check if the project connected to the app
                        if (Program.Server.connectedProjects.ContainsValue(result.Path))
                        {
                            projectFinishedMigrating = true;
                            return;
                        }

                        if (process.HasExited)
                        {
                            return;
                        }
                    }
                });

                var response = new Dictionary<string, string>
                {
                    { "status", "complete" },
                    { "message", "Project migration completed" },
                    { "migratedPath", result.Path }
                };
                // Same id rules as the legacy migration: a copy is inserted and added to settings,
                // and in place keeps the old id.
                if (!body.inPlace)
                {
                    // Add project to the database
                    var projectId = VCCDatabase.Instance.ProjectsCollection.Insert(new Project(result.Path));
                    Settings.Load().AddProject(result.Path);
                    if (projectId != null) response.Add("id", projectId.AsObjectId?.ToString() ?? "");
                }
                else
                {
                    response.Add("id", dbProject.ProjectId?.ToString() ?? "");
                }

                IApiResponse message = new ApiResult { success = true, data = response };
                // An editor that exited without ever connecting turns the completed response into
                // a failure that keeps the path and id. The new record made for a copy is not
                // removed.
                if (process.HasExited && !projectFinishedMigrating)
                {
                    response.TryGetValue("id", out var v);
                    response = new Dictionary<string, string>
                    {
                        { "status", "failed" },
                        { "message", "Project migration failed" },
                        { "migratedPath", result.Path },
                        { "id", v ?? "" }
                    };

                    message = new ApiError
                    {
                        success = false,
                        error = "Failed to migrate a project",
                        data = response
                    };
                }

                var migrateMessage = new WSMessage { messageType = "migrateProject", data = message };
                await Program.Server.SendWSMessage(migrateMessage);
                return;
            }

            var fail = new ApiError
            {
                error = "Failed to migrate a project",
                data = new Dictionary<string, string>
                {
                    { "status", "failed" },
                    { "message", "Project migration failed, check the logs for more information" }
                }
            };
            var failMessage = new WSMessage { messageType = "migrateProject", data = fail };
            await Program.Server.SendWSMessage(failMessage);
        });

        return new ApiResult
        {
            success = true,
            data = new Dictionary<string, string>
            {
                { "status", "migrating" },
                { "message", "Project migration started" }
            }
        };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/projects/migration/2019to2022/cancel")]
    static Task<IApiResponse> Handle2019To2022MigrationCancel(HttpListenerRequest request)
    {
        // Cancel is only accepted while a migration is running; otherwise an error is returned.
        if (!UnityProject.IsUnityVersionMigrationRunning())
        {
            return Task.FromResult((IApiResponse)new ApiError
            {
                success = false,
                error = "No migration running",
                data = "There is no migration running"
            });
        }

        // Cancellation is a request; the migration task reads it at its cancellation check.
        UnityProject.CancelUnityVersionMigration();
        return Task.FromResult((IApiResponse)new ApiResult
        {
            success = true,
            data = "Migration cancelled"
        });
    }

    #endregion

    #region Processes

    [ApiHandler("/processes")]
    static Task<IApiResponse> HandleGetSpawnedProcesses(HttpListenerRequest request)
    {
        var response = new List<string>();
        // The map is shared with the migration task, so it is read and pruned under the same lock.
        lock (Instances.SpawnedProcesses)
        {
            // Loops over a ToList snapshot so entries can be removed during the loop. Processes
            // that have exited are dropped and not returned.
            foreach (var process in Instances.SpawnedProcesses.ToList())
            {
                if (process.Value.HasExited)
                {
                    Instances.SpawnedProcesses.Remove(process.Key);
                    continue;
                }
                response.Add(process.Key);
            }
        }
        
        return Task.FromResult((IApiResponse)new ApiResult
        {
            success = true,
            data = response
        });
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/processes/close")]
    static async Task<IApiResponse> HandleCloseSpawnedProcess(HttpListenerRequest request)
    {
        var body = await JsonSerializer.DeserializeAsync<CloseSpawnedProcessRequest>(request.InputStream);
        Process? process;
        // Lookup only under the lock; killing happens outside it so other requests are not
        // blocked.
        lock (Instances.SpawnedProcesses)
            Instances.SpawnedProcesses.TryGetValue(body!.id, out process);
        if (process == null)
        {
            return new ApiError
            {
                success = false,
                error = "No spawned process found",
                data = "No spawned process found for id " + body.id
            };
        }

        try
        {
            // Kill(true) ends the whole process tree, including child processes.
            process.Kill(true);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException is taken to mean the process had already exited; the
            // call still counts as success.
            VRCLibLogger.LogInfo("Process was already closed");
        }
        catch(Exception e)
        {
            VRCLibLogger.LogError("Something went wrong when closing the process");
            VRCLibLogger.LogError(e.Message);
            return new ApiError { success = false, error = "Something went wrong", data = e.Message };
        }
        finally
        {
            // Runs on every path, including the error return, so a failed close still removes the
            // entry.
            lock (Instances.SpawnedProcesses)
            {
                Instances.SpawnedProcesses.Remove(body.id);
            }
        }

        return new ApiResult { success = true, data = "Closed spawned process for id " + body.id };
    }
    #endregion
    
    #region Unity Hub
    
    [ApiHandler("/info/unityHubExists")]
    static Task<IApiResponse> HandleUnityHubExists(HttpListenerRequest request)
    {
        return Task.FromResult((IApiResponse)new ApiResult
        {
            success = true,
            data = UnityEditorList.HubIsInstalled()
        });
    }

    /// <summary>
    /// Sets this route's HandlerOptions.Timeout, because this handler awaits the whole install
    /// before it answers.
    /// </summary>
    [ApiTimeout(86400000)]
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/installUnity")]
    static async Task<IApiResponse> HandleInstallUnity(HttpListenerRequest request)
    {

        var body = await JsonSerializer.DeserializeAsync<InstallUnityRequest>(request.InputStream);
        var startingResponse = new ApiResult
        {
            success = true,
            data = new Dictionary<string, object>
            {
                { "status", "downloading" },
                { "progress", 0f },
                { "message", "Preparing to download" }
            }
        };
        var startingMessage = new WSMessage { messageType = "unityInstallStatus", data = startingResponse };
        // The opening status is sent before the installer starts, so the client can show progress
        // at once.
        await Program.Server.SendWSMessage(startingMessage);
        
        var androidQueued = false;
        var installError = "";
        // An empty version falls back to the recommended one. The callback receives each output
        // line in args.Data and turns the ones it recognizes into status messages.
        var result = await UnityInstaller.InstallUnity(string.IsNullOrWhiteSpace(body!.version) ? UnityEditorList.RecommendedUnityVersion : body.version, 
            async (_, args) =>
            {
                var statusMessage = "";
                var progressMessage = 0f;
                var messageMessage = "";
                // Branch order matters: "queued for download" is tested before the general
                // "downloading" test. Only the first matching branch runs for each line.
                if (args.Data.Contains("queued for download") &&
                    args.Data.Contains("Unity"))
                {
                    statusMessage = "downloading";
                    progressMessage = 0f;
                    messageMessage = "Queuing download";
                }
                else if (args.Data.Contains("downloading") &&
                         args.Data.Contains("Unity") &&
                         args.Data.Contains('%'))
                {
                    // For example, "... downloading 45.5%" gives "45.5%" after the first
                    // "downloading ". The last character is dropped and the number is divided by
                    // 100, giving 0.455. float.Parse throws if anything other than a number sits
                    // between "downloading " and the final character.
                    var percentString = args.Data.Split("downloading ", 2)[1];
                    var progress = float.Parse(percentString.Remove(percentString.Length - 1)) / 100f;
                    statusMessage = "downloading";
                    progressMessage = progress;
                    messageMessage = "Downloading Unity installer";
                }
                else if (args.Data.Contains("Unity") && 
                    args.Data.Contains("queued for install"))
                    {
                    statusMessage = "installing";
                    // Install stages have no percentage, so they send -1.
                    progressMessage = -1f;
                    messageMessage = "Queuing Unity editor install";
                }
                else if (args.Data.Contains("Unity") && args.Data.Contains("installing..."))
                {
                    statusMessage = "installing";
                    progressMessage = -1f;
                    messageMessage = "Installing Unity editor";
                }
                else 
                if (args.Data.Contains("Unity") && args.Data.Contains("installed successfully")) 
                {
                    statusMessage = "installing";
                    progressMessage = 1f;
                    messageMessage = "Successfully installed Unity editor";
                }
                else if (args.Data.Contains("Android") && 
                         args.Data.Contains("queued for install") && !androidQueued)
                {
                    androidQueued = true;
                    statusMessage = "installing";
                    progressMessage = -1f;
                    messageMessage = "Queuing Android Build Support install";
                }
                else if (args.Data.Contains("Android") && args.Data.Contains("installing..."))
                {
                    statusMessage = "installing";
                    progressMessage = -1f;
                    messageMessage = "Installing Android Build Support";
                }
                else if (args.Data.Contains("Android") && args.Data.Contains("installed successfully")) 
                {
                    statusMessage = "installing";
                    progressMessage = 1f;
                    messageMessage = "Successfully installed Android Build Support";
                }
                else if(args.Data.ToLower().Contains("error"))
                {
                    // Matching ignores case. The text after the first "error" is taken as the
                    // message, so "Error: disk full" gives ": disk full".
                    var errorMessage = args.Data.ToLower().Split("error", 2)[1];
                    statusMessage = "failure";
                    // Saved so the completion step below can hold back the success message when
                    // any error was seen.
                    installError = errorMessage;
                    var errorResponse = new ApiResult
                    {
                        success = true,
                        data = new Dictionary<string, string>
                        {
                            { "status", "failure" },
                            { "error", errorMessage }
                        }
                    };
                    var errorMessageResponse = new WSMessage { messageType = "unityInstallStatus", data = errorResponse };
                    // Failure is sent here right away; it is marked with status "failure" so the
                    // shared send below skips it.
                    await Program.Server.SendWSMessage(errorMessageResponse);
                }

                // Lines that match no branch leave all three values at their defaults and are
                // ignored.
                if (statusMessage == "" && progressMessage == 0f && messageMessage == "")
                {
                    return;
                }

                if (statusMessage != "failure")
                {
                    var response = new ApiResult
                    {
                        success = true,
                        data = new Dictionary<string, object> 
                        { 
                            { "status", statusMessage },
                            { "progress", progressMessage },
                            { "message", messageMessage }
                        }
                    };
                    var message = new WSMessage { messageType = "unityInstallStatus", data = response };
                    await Program.Server.SendWSMessage(message);
                }
            }
        );

        // Send complete status
        if (result)
        {
            // The installer can report success while an error line was seen. In that case no
            // success message is sent.
            if (string.IsNullOrWhiteSpace(installError))
            {
                var responseData = new ApiResult
                {
                    success = true,
                    data = new Dictionary<string, string>
                    {
                        { "status", "success" },
                        { "message", "Unity successfully installed" }
                    }
                };
                var message = new WSMessage { messageType = "unityInstallStatus", data = responseData };
                // The editor list is refreshed before the success message goes out, so a client
                // that asks again on receiving it sees the new editor.
                UnityEditorList.RefreshEditorList();
                await Program.Server.SendWSMessage(message);
            }
        }
        else
        {
            VRCLibLogger.LogError("Unity was not found after installation ended, please try again");
        }

        // The HTTP reply only carries the installer's boolean; details went out over WebSocket.
        return new ApiResult { success = result };
    }

    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/cancelUnityInstall")]
    static Task<IApiResponse> HandleCancelUnityInstall(HttpListenerRequest request)
    {
        // Stops the running installer; the install handler's awaited call then finishes with
        // whatever result it reports.
        UnityInstaller.KillInstallerProcess();
        return Task.FromResult((IApiResponse)new ApiResult { success = true });
    }

    #endregion
    
    #region  VCC app
    
    [ApiHandler(ApiHandler.HttpMethod.POST, "/commands/closeVCC")]
    static Task<IApiResponse> HandleCloseVCC(HttpListenerRequest request)
    {
        // Closes the main window and then answers. Whether the reply still reaches the client
        // depends on how fast shutdown runs.
        Program.MainWindow.Close();
        return Task.FromResult((IApiResponse)new ApiResult { success = true, data = "VCC is closing"});
    }
    
    #endregion
    
    #region Logs

    [ApiHandler("/logs")]
    static async Task<IApiResponse> HandleGetLogs(HttpListenerRequest request)
    {
        // A missing log file is an error instead of an empty result.
        if (!File.Exists(VRCLibLogger.LogPath))
            return new ApiError
            {
                success = false,
                error = "No logs found",
                data = "Log file was not found at " + VRCLibLogger.LogPath
            };

        // FileShare.ReadWrite lets the file be opened while the logger still holds it open for
        // writing. The whole file is read into one string.
        using var fs = File.Open(VRCLibLogger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        var content = await reader.ReadToEndAsync();
        return new ApiResult { success = true, data = content };
    }

    #endregion

    /// <summary>
    /// Maps a tool id sent to the launchTool route to an executable path relative to the
    /// application's base directory; only ids listed here can be launched.
    /// </summary>
    private static readonly Dictionary<string, string> _vccTools = new()
    {
        { "com.weldaria.vrc-quick-launcher", "Tools\\VRC Quick Launcher\\VRC Quick Launcher.exe" }
    };
}
