/*
 * Boots a desktop app that shows a web UI inside a Photino window and backs it with a local API
 * server. Main sets up file logging, reads command-line options and, outside dev mode, starts the
 * static server for the built UI; if that fails it assumes another instance holds the port,
 * forwards any launch URL to that instance's API and exits. Otherwise it starts ApiServer, widens
 * logging to stream to WebSocket clients and Sentry, refreshes the bundled templates and opens the
 * window with its saved bounds. Move and resize events feed a shared debounced save, and the
 * launch URL is handled once the first frontend connects. Closing the window runs Cleanup, and
 * ProcessExit runs it only if that has not happened yet.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using CommandLine;
using PhotinoNET;
using Serilog;
using VCCApp.Analytics;
using VCCApp.Extensions;
using VCCApp.Services;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.CreatorCompanion.Core;
using IOPath = System.IO.Path;

namespace VCCApp;

/// <summary>
/// The main entry point for the application.
/// </summary>
public class Program
{
    /// <summary>
    /// Replaced with VCC.AppProductName in Main before the window is created, so this value is only
    /// a default.
    /// </summary>
    private static string WindowTitle = "Creator Companion";
    private static string WebAppStaticURL = "http://localhost:5476/";
    /// <summary>
    /// A second instance posts its launch URL to this same address and sends it as the Origin
    /// header, so the running server's localhost origin check lets the request through.
    /// </summary>
    private static string ApiServerURL = "http://localhost:5477/";
    private static string IconPath = "";
    /// <summary>
    /// Assigned by CreateWindow in Main; EnsureMinimumWindowSize and SaveSizeAndPosition read it,
    /// so neither may run before that.
    /// </summary>
    public static PhotinoWindow MainWindow;
    /// <summary>
    /// Also read by the log listener sink set up in Main, which is why that sink is added only
    /// after the server exists.
    /// </summary>
    public static ApiServer Server;

    /// <summary>
    /// Passed to Task.Run for the resize poll and cancelled in Cleanup; a poll loop that is already
    /// running does not check it and stops only when isResizing turns false.
    /// </summary>
    private static CancellationTokenSource resizeToken = new();
    /// <summary>
    /// True while a poll task waits for the mouse button, so a burst of size events during one drag
    /// starts a single poll.
    /// </summary>
    private static bool isResizing = false;
    /// <summary>
    /// Set in Cleanup's finally even when a step throws, so ProcessExit never repeats a cleanup
    /// that was already attempted.
    /// </summary>
    private static bool _cleanedUp = false;
    private static bool _devMode = false;

    /// <summary>
    /// Created once and shared by the location handler and EnsureMinimumWindowSize, so every save
    /// path goes through the same debounced wrapper with a 300 ms argument.
    /// </summary>
    private static Action _debouncedSaveSizeAndPosition = Helpers.Debounce(SaveSizeAndPosition, 300);

    [STAThread]
    static void Main(string[] args)
    {
        // Makes relative paths, such as the WebApp/Dist icon path, resolve against the install
        // folder whatever directory the process was started from.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        AppDomain.CurrentDomain.ProcessExit += new EventHandler(ProcessExit);
        _devMode = false;
        // Filled from the positional argument; it is either forwarded to an already running
        // instance or handled after the first frontend connects.
        string? customSchemeUrl = null;
        // Setup logging
        VRCLibLogger.SetLoggerDirectly(new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(VRCLibLogger.LogPath, shared: true, rollingInterval: RollingInterval.Infinite)
            .Enrich.FromLogContext()
            .CreateLogger());
        VRCLibLogger.LogInfo("VRCLibLogger Writing logs to " + VRCLibLogger.LogPath);

        // When parsing fails the callback does not run, so dev mode stays off, the release flag is
        // untouched and no URL is kept.
        Parser.Default.ParseArguments<Options>(args)
            .WithParsed(o =>
            {
                _devMode = o.DevMode;
                // Release is nullable, so leaving the flag out keeps IsReleaseVersion as it was
                // rather than forcing it to false.
                if (o.Release != null)
                    VRC.PackageManagement.Core.VCC.IsReleaseVersion = o.Release.Value;
                if (!string.IsNullOrWhiteSpace(o.Url))
                    customSchemeUrl = o.Url;
            });
        IconPath = IOPath.Combine("WebApp", "Dist");
        // Windows gets favicon.ico and every other OS gets icon.png, both under WebApp/Dist.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            IconPath = IOPath.Combine(IconPath, "favicon.ico");
        }
        else
        {
            IconPath = IOPath.Combine(IconPath, "icon.png");
        }

        // Only non-dev runs host the static UI, and a failed start is read as another instance
        // owning the port. Dev mode skips this single-instance check and loads the UI from the dev
        // server instead.
        if (!_devMode)
            if (!StaticFileServer.Start(WebAppStaticURL))
            {
                if (customSchemeUrl != null)
                {
                    var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Add("Origin", ApiServerURL);
                    var postData = new Models.OpenUrlRequest { url = customSchemeUrl };
                    // Blocks until the running instance has answered, then returns without opening
                    // a window in this process.
                    httpClient.PostAsJsonAsync($"{ApiServerURL}api/commands/openUrl", postData).GetAwaiter().GetResult();
                }
                // Another instance is already running
                return;
            }

        // Turns on WebView2 remote debugging so dev tools can attach to the dev-mode window.
        if (_devMode)
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--enable-features=msEdgeDevToolsWdpRemoteDebugging");

        WindowTitle = VCC.AppProductName;

        // Start the API server
        try
        {
            // The constructor binds and starts the listener, so a taken port or any other start
            // failure lands in the catch and Main ends without a window.
            Server = new ApiServer(ApiServerURL);
        }
        catch (Exception e)
        {
            VRCLibLogger.Log.Error($"Couldn't start VCC Api Server: {e.Message}");
            return;
        }

        // Loaded once here; a null result drives both the error start page below and a PII setting
        // of false for Sentry.
        var settings = Settings.Load();
        // Replaces the file-only logger. Every event is written to the file, non-verbose ones are
        // also broadcast as "log" WebSocket messages, and Sentry keeps Debug and above as
        // breadcrumbs and sends Error and above as events, half of them sampled.
        VRCLibLogger.SetLoggerDirectly(new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.LogListener((s, level) =>
            {
                if (level == Serilog.Events.LogEventLevel.Verbose) return;
                // Wait blocks the logging thread until the broadcast finishes; SendLocked catches
                // send failures itself, so they do not surface here.
                Task.Run(async () =>
                {
                    await Server.SendWSMessage(new Models.WSMessage { messageType = "log", data = s });
                }).Wait();
            }
        )
            .WriteTo.File(VRCLibLogger.LogPath, shared: true, rollingInterval: RollingInterval.Infinite)
            .Enrich.FromLogContext()
            .WriteTo.Sentry(o =>
            {
                o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
                o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                o.Dsn = "<sentry-dsn>";
                o.Environment = "dotnet";
                o.AttachStacktrace = true;
                o.SampleRate = 0.5f;
                o.SendDefaultPii = settings?.allowPii ?? false;
            })
            .CreateLogger());

        // First launch setup stuff
        Setup();

        // Analytics startup
        Amplitude.Initialize("<amplitude-api-key>");
        // Tags analytics with the installed app version before the first event is sent.
        Amplitude.Instance.SetBuildVersion(VRC.CreatorCompanion.Core.VCCUpdater.GetInstalledVersion());
        Amplitude.Send("VCC_Initialize", null, Amplitude.AnalyticsEventOptions.None);

        string startupUrl = _devMode ? "http://localhost:3000/project" : WebAppStaticURL + "project";
        if (settings == null)
        {
            VRCLibLogger.LogError($"Failed to load settings at {Settings.DefaultPath}");
            // Same origin choice as above, pointing at the settings error route instead of the
            // project page.
            startupUrl = _devMode ? "http://localhost:3000/error/settingsError" : WebAppStaticURL + "error/settingsError";
        }

        // Create the main app window
        MainWindow = CreateWindow(WindowTitle, _devMode);

        // Add window size and position handling
        MainWindow.WindowSizeChangedHandler += (_, _) =>
        {
            // probably on linux, just run it.
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows the minimum size is applied on every size event, since the
                // mouse-button poll is used only on Windows.
                EnsureMinimumWindowSize();
                return;
            }
            // On Windows the minimum is applied once, after the left button is released, rather
            // than on each event of a drag.
            if (isResizing)
                return;

            isResizing = true;
            Task.Run(CheckForMouseUp, resizeToken.Token);
        };
        MainWindow.WindowLocationChangedHandler += (_, _) =>
        {
            // Moves only queue a save; they never change the size.
            _debouncedSaveSizeAndPosition();
        };

        // The start URL and all handlers below are set before WaitForClose runs the event loop.
        MainWindow.Load(startupUrl);
        MainWindow.WindowCreated += (_, _) =>
        {
            // Settings are read again at creation; the saved location is reapplied only when both
            // x and y are positive, so e.g. x = -1200 on a monitor left of the primary keeps the
            // location CreateWindow already set.
            settings = Settings.Load();
            if (settings == null)
                return;
            var bounds = settings.windowSizeData;
            if(bounds.x > 0 && bounds.y > 0)
                MainWindow.Location = new System.Drawing.Point(settings.windowSizeData.x, settings.windowSizeData.y);
        };
        // Clamps the initial size to the minimum; this also queues a save of the starting bounds.
        EnsureMinimumWindowSize();

        // Also create a task in the background to check for updates
        Task.Run(UpdateChecker.CheckForUpdates);
        Server.OnFrontendConnected += (_, _) =>
        {
            // Only the URL given on launch is handled, and only once, since it is cleared before
            // it is handled.
            var url = Interlocked.Exchange(ref customSchemeUrl, null);
            if (url == null)
                return;

            // Runs on the thread pool so the WebSocket handler that raised the event is not held
            // up; a bad URI or a handler failure is only logged.
            Task.Run(async () =>
            {
                try
                {
                    await VCCSchemeHandlers.HandleCustomUrl(new Uri(url));
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError($"Failed to handle {url}: {e.Message}");
                }
            });
        };

        // Returning false lets the close go ahead after Cleanup has run.
        MainWindow.WindowClosing += (_, _) =>
        {
            Cleanup();
            return false;
        };
        MainWindow.WaitForClose(); // Starts the application event loop
        // Exit raises ProcessExit, which then finds _cleanedUp set and skips a second cleanup.
        Environment.Exit(0); // Kill anything else that's happening: we're done here
    }

    private static void ProcessExit(object sender, EventArgs e)
    {
        if (_cleanedUp) return;
        Cleanup();
    }
    private static void Cleanup()
    {
        // Steps run in order and the first one that throws skips the rest; the exception is
        // swallowed and _cleanedUp is still set.
        try
        {
            // Closing the server first lets open sockets get a close message before the database
            // is torn down.
            Server.Close();
            if (!_devMode)
                StaticFileServer.Close();
            resizeToken.Cancel();
            VCCDatabase.Instance.Teardown();
        }
        catch (Exception)
        {
            // pass
        }
        finally
        {
            _cleanedUp = true;
        }
    }

    /// <summary>
    /// Restores the saved size and location only when both saved width and height are positive;
    /// otherwise the window opens at 1300×800, centered. Dev mode enables dev tools, and any other
    /// run disables the context menu.
    /// </summary>
    private static PhotinoWindow CreateWindow(string windowTitle, bool devMode, System.Drawing.Size windowSize = default, PhotinoWindow? parent = null)
    {
        var window = new PhotinoWindow(parent)
        {
            IconFile = IconPath,
            Title = windowTitle,
            UseOsDefaultSize = false,
            Resizable = true
        };

        var settings = Settings.Load();

        if (settings != null && settings.windowSizeData.width > 0 && settings.windowSizeData.height > 0)
        {
            window.Size = new System.Drawing.Size(settings.windowSizeData.width, settings.windowSizeData.height);
            window.Location = new System.Drawing.Point(settings.windowSizeData.x, settings.windowSizeData.y);
        }
        else
        {
            window.Size = new(1300, 800);
            window.Centered = true;
        }

        // Because Photino is a web browser, we need to prevent the user from using the right-click menu
        if (devMode)
            window.SetDevToolsEnabled(true);
        else
            window.SetContextMenuEnabled(false);

        return window;
    }

    /// <summary>
    /// Only logs the URL; launch URLs are routed to VCCSchemeHandlers.HandleCustomUrl in Main, not
    /// here.
    /// </summary>
    public static void HandleCustomUrl(Uri url)
    {
        VRCLibLogger.LogInfo($"HandleCustomUrl called with {url}");
    }

    /// <summary>
    /// Polls every 50 ms while isResizing holds; a zero result for leftMouseButton is taken as the
    /// button being up, which ends the drag and applies the minimum size.
    /// </summary>
    private static async Task CheckForMouseUp()
    {
        while (isResizing)
        {
            ushort leftMouseButton = 0x01;
            int result = VRC.CreatorCompanion.Core.Utilities.GetAsyncKeyState(leftMouseButton);
            if (result == 0)
            {
                isResizing = false;
                EnsureMinimumWindowSize();
            }
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each dimension is raised on its own, e.g. 900×700 becomes 975×700. A save is queued even
    /// when nothing changed.
    /// </summary>
    private static void EnsureMinimumWindowSize()
    {
        System.Drawing.Size bounds = MainWindow.Size;
        System.Drawing.Size? minimumSize = new System.Drawing.Size(975, 600);
        if (bounds.Width < minimumSize.Value.Width) MainWindow.SetWidth(minimumSize.Value.Width);
        if (bounds.Height < minimumSize.Value.Height) MainWindow.SetHeight(minimumSize.Value.Height);
        _debouncedSaveSizeAndPosition();
    }

    /// <summary>
    /// Reads settings fresh, overwrites only the four window fields with the live size and
    /// location, and saves; when settings cannot be loaded nothing is saved.
    /// </summary>
    private static void SaveSizeAndPosition()
    {
        var settings = Settings.Load();
        if (settings == null)
            return;

        var size = MainWindow.Size;
        var position = MainWindow.Location;
        settings.windowSizeData.width = size.Width;
        settings.windowSizeData.height = size.Height;
        settings.windowSizeData.x = position.X;
        settings.windowSizeData.y = position.Y;
        settings.Save();
    }


    /// <summary>
    /// Initializes the database, then syncs every bundled template folder under Templates into the
    /// official template path, matching them by folder name.
    /// </summary>
    private static void Setup()
    {
        VCCDatabase.Instance.Initialize();

        var newTemplates = Directory.GetDirectories(IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"));
        var newTemplateNames = newTemplates.Select(t => IOPath.GetFileName(t)).ToArray();
        // If the official path does not exist yet, nothing counts as installed and every bundled
        // template is copied.
        var currentTemplateNames = Directory.Exists(Templates.OfficialTemplatePath) ? Directory.GetDirectories(Templates.OfficialTemplatePath).Select(t => IOPath.GetFileName(t)).ToArray() : Array.Empty<string>();

        for (var i = 0; i < newTemplates.Length; i++)
        {
            string newTemplate = newTemplates[i];

            // check for new templates
            if (Array.IndexOf(currentTemplateNames, newTemplateNames[i]) == -1)
            {
                VRCLibLogger.LogInfo("Copying new bundled template " + newTemplateNames[i]);
                CopyTemplate(newTemplate, newTemplateNames[i]);
                continue; // yay new template!
            }

            // then check for template updates
            var newManifest = Templates.GetManifestInDir(newTemplate);
            var currentManifest = Templates.GetManifestByName(newTemplateNames[i]);
            // A folder with a matching name but no manifest found under that name is replaced with
            // a clean copy.
            if (currentManifest == null)
            {
                VRCLibLogger.LogInfo("Copying new bundled template " + newTemplateNames[i]);
                CopyTemplate(newTemplate, newTemplateNames[i], true);
                continue;
            }

            // compare versions now
            if (SemanticVersioning.Version.Parse(newManifest.version, false) > SemanticVersioning.Version.Parse(currentManifest.version, false))
            {
                // Only a strictly higher bundled version replaces the installed one, e.g. 1.2.0
                // over 1.1.5; equal or lower versions leave it alone.
                VRCLibLogger.LogInfo("Updating bundled template " + newTemplateNames[i] + " to " + newManifest.version);
                CopyTemplate(newTemplate, newTemplateNames[i], true);
            }
        }
    }

    /// <summary>
    /// With clean set, the target folder is deleted recursively first so files dropped from the
    /// bundled version do not linger; callers pass clean only for a name already found installed,
    /// so the folder exists.
    /// </summary>
    internal static void CopyTemplate(string source, string name, bool clean = false)
    {
        string targetPath = IOPath.Combine(Templates.OfficialTemplatePath, name);
        if (clean)
            Directory.Delete(targetPath, true);
        VRC.PackageManagement.Core.Utilities.DirectoryCopy(source, IOPath.Combine(Templates.OfficialTemplatePath, name), true, null, false, default, false, null);
    }

    /// <summary>
    /// Maps -d/--dev-mode, -r/--release and the first positional value, which is the URL to open.
    /// </summary>
    public class Options {
        [Option('d', "dev-mode", Required = false, HelpText = "Start in Dev Mode for React."
            )]
        public bool DevMode { get; set; }
        [Option('r',"release", Required = false, HelpText = "Set the release mode. True = Release, False = Beta.")]
        public bool? Release { get; set; }
        [Value(0, MetaName = "urlToOpen", Required = false)]
        public string? Url { get; set; }
    }
}
