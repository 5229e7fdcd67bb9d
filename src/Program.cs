/*
 * Starts the desktop app. It sets up logging, parses the command line, advertises this instance's
 * API port over mDNS and listens for other instances, then opens a native web view window on the
 * local web app. If another instance is found within a second of launch, or on the initial API
 * port, the process forwards any deep link to that instance and exits, so only one copy keeps
 * running. Window size and position are restored from settings and saved after moves and resizes.
 * Cleanup runs once, on window closing or on process exit. An exception during startup is caught
 * in Main, which then shows a crash page containing the log.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using PhotinoNET;
using System.Text.Json;
using CommandLine;
using System.IO;
using System.Reflection;
using NativeFileDialogSharp;
using Newtonsoft.Json.Serialization;
using System.Drawing;
using VRC.CreatorCompanion;
using VCCApp.Services;
using VCCApp.Extensions;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;
using VCCApp.Analytics;
using Serilog;
using Serilog.Events;
using System.Runtime.InteropServices;
using SemanticVersioning;
using MeaMod.DNS.Multicast;
using MeaMod.DNS.Model;
using System.Net.Http.Json;
using System.Diagnostics;


namespace VCCApp
{
    public class Program
    {
        private static string WindowTitle = "Creator Companion";
        /// <summary>
        /// Default port for the static web app server. RunVCC replaces it with the value
        /// GetAvailableTcpPort returns, and WebAppStaticURL is built from that final value.
        /// </summary>
        internal static int WebAppStaticPort = 5476;

        /// <summary>
        /// Kept apart from ApiServerPort, which can move to another port when this one is taken. An
        /// mDNS answer that advertises this exact port is treated as an already running copy, even
        /// after the first second.
        /// </summary>
        internal static int InitialApiServerPort = 5477;
        internal static int ApiServerPort = InitialApiServerPort;
        internal static ServiceDiscovery ServiceDiscovery;
        internal static MulticastService MulticastService;

        /// <summary>
        /// Both URLs stay empty until RunVCC fills them with localhost URLs on the chosen ports.
        /// </summary>
        internal static string WebAppStaticURL = string.Empty;
        internal static string ApiServerURL = string.Empty;

        /// <summary>
        /// Set in RunVCC only after logging and discovery have started, so a crash before then
        /// gives the crash window an empty icon path.
        /// </summary>
        private static string IconPath = "";


        /// <summary>
        /// Passed to Task.Run when CheckForMouseUp starts, and cancelled in Cleanup.
        /// </summary>
        private static CancellationTokenSource resizeToken = new();

        /// <summary>
        /// Static copy of the positional URL argument, so CheckIfDeepLinking can forward it from
        /// the mDNS event handler.
        /// </summary>
        private static string DeepLinkUrl;

        private static readonly string VCCApiMDNSServiceName = "_vccapi._tcp";

        /// <summary>
        /// Stops the repeating mDNS query loop and is cancelled in Cleanup.
        /// </summary>
        private static CancellationTokenSource dnsRefreshToken = new();
        /// <summary>
        /// Ports of other instances already seen, so each discovered port is handled only once.
        /// </summary>
        private static List<int> VCCInstances = new();

        /// <summary>
        /// Captured at type initialization. Any other instance found within one second of this time
        /// is treated as a copy that was already running.
        /// </summary>
        private static DateTime _launchTime = DateTime.Now;

        public static PhotinoWindow MainWindow;
        public static ApiServer Server;

        private static bool _devMode = false;

        /// <summary>
        /// True during a Windows resize drag, so only one CheckForMouseUp poller runs per drag.
        /// </summary>
        private static bool isResizing = false;

        /// <summary>
        /// Set in Cleanup's finally block, so ProcessExit skips a second cleanup even if the first
        /// one threw.
        /// </summary>
        private static bool _cleanedUp = false;

        /// <summary>
        /// Moves and resizes call this wrapper, built with Helpers.Debounce and 300, instead of
        /// calling SaveSizeAndPosition directly.
        /// </summary>
        private static Action _debouncedSaveSizeAndPosition = Helpers.Debounce(SaveSizeAndPosition, 300);

        /// <summary>
        /// Any exception escaping RunVCC lands in the catch below. It logs the message and stack
        /// trace, then shows crash.html in a plain window.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                RunVCC(args);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Creator Companion crashed: " + e.Message);
                VRCLibLogger.LogError(e.StackTrace);

                // Built directly instead of through CreateWindow, so showing the crash page does
                // not depend on loading settings.
                var window = new PhotinoWindow(null)
                {
                    IconFile = IconPath,
                    Title = WindowTitle,
                    UseOsDefaultSize = true,
                    Resizable = true
                };

                // The {{LOG_LOCATION}} placeholder becomes the log path and {{ERROR}} becomes the
                // full log text read below, both HTML-encoded since the log holds outside text.
                var html = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApp", "Dist", "crash.html"));
                html = html.Replace("{{LOG_LOCATION}}", WebUtility.HtmlEncode(VRCLibLogger.LogPath));
                // FileShare.ReadWrite lets the log be read while the Serilog file sink, opened
                // with shared: true, may still hold it open.
                using (var fs = File.Open(VRCLibLogger.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var text = new StreamReader(fs).ReadToEnd();
                    html = html.Replace("{{ERROR}}", WebUtility.HtmlEncode(text));
                    window.LoadRawString(html);

                    // Blocks until the user closes the crash window, after which Main returns.
                    window.WaitForClose();
                }
            }

        }

        private static void RunVCC(string[] args)
        {
            // since .NET Core 3.0, Environment.CurrentDirectory does not match Assembly Directory anymore
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // Fallback cleanup path for exits that do not pass through WindowClosing, such as the
            // Environment.Exit calls made when another instance is found.
            AppDomain.CurrentDomain.ProcessExit += ProcessExit;

            // Ports are chosen before the URLs are built, so the static server, the API server and
            // the mDNS advertisement all use the same final values.
            WebAppStaticPort = WebAppStaticPort.GetAvailableTcpPort();
            ApiServerPort = ApiServerPort.GetAvailableTcpPort();
            WebAppStaticURL = $"http://localhost:{WebAppStaticPort}/";
            ApiServerURL = $"http://localhost:{ApiServerPort}/";

            _devMode = false;
            string customSchemeUrl = null;

            // Bootstrap logger, so that argument parsing and discovery can already log. It is
            // replaced later by a configuration that also streams to the frontend and to Sentry.
            // Log files are capped at 1 GiB, and 31 files are retained.
            VRCLibLogger.SetLoggerDirectly(new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(VRCLibLogger.LogPath, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, shared: true, retainedFileCountLimit: 31)
                .Enrich.FromLogContext()
                .CreateLogger());
            VRCLibLogger.LogInfo("VRCLibLogger Writing logs to " + VRCLibLogger.LogPath);

            // Only WithParsed is handled, so on a parse error or --help the defaults remain.
            // customSchemeUrl is opened later in this window's frontend, while DeepLinkUrl is the
            // copy forwarded to another instance.
            Parser.Default.ParseArguments<Options>(args).WithParsed(o =>
            {
                _devMode = o.DevMode;
                if (o.Release.HasValue)
                    VCC.IsReleaseVersion = o.Release.Value;
                if (!string.IsNullOrWhiteSpace(o.Url))
                {
                    customSchemeUrl = o.Url;
                    DeepLinkUrl = customSchemeUrl;
                }
            });

            // Start up dns responder
            MulticastService = new MulticastService(null)
            {
                UseIpv6 = false,
                IgnoreDuplicateMessages = true,
            };

            ServiceDiscovery = new ServiceDiscovery(MulticastService);
            // Each newly found network interface triggers an immediate query, so existing
            // instances can answer inside the one-second launch window.
            MulticastService.NetworkInterfaceDiscovered += (_, _) => MulticastService.SendQuery(VCCApiMDNSServiceName + ".local", type: DnsType.ANY);
            MulticastService.AnswerReceived += MDNSAnswerReceived;
            MulticastService.Start();
            // Repeats the service query every 2000 ms until dnsRefreshToken is cancelled. A
            // cancellation during the delay ends the task with an exception that is discarded.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    if (dnsRefreshToken.Token.IsCancellationRequested)
                        break;
                    MulticastService.SendQuery(VCCApiMDNSServiceName + ".local", type: DnsType.ANY);
                    await Task.Delay(2000, dnsRefreshToken.Token);
                }
            }, dnsRefreshToken.Token);

            // A relative path works here because the current directory was set to the base
            // directory earlier.
            IconPath = Path.Combine("WebApp", "Dist");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                IconPath = Path.Combine(IconPath, "favicon.ico");
            else
                IconPath = Path.Combine(IconPath, "icon.png");

            // start local api
            if (!_devMode)
                StaticFileServer.Start(WebAppStaticURL);
            else
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--enable-features=msEdgeDevToolsWdpRemoteDebugging");

            WindowTitle = VCC.AppProductName;

            Server = new ApiServer(ApiServerURL);

            // The instance name takes the first group of a new GUID, for example
            // "VCCApi-1a2b3c4d", so each copy advertises a distinct name under the shared service
            // type. Only the loopback address is advertised.
            var serviceProfile = new ServiceProfile(
                instanceName: "VCCApi-" + Guid.NewGuid().ToString().Split('-')[0],
                serviceName: VCCApiMDNSServiceName,
                port: (ushort)ApiServerPort,
                ipAddresses: new[] { IPAddress.Loopback }
            );

            ServiceDiscovery.Advertise(serviceProfile);

            VRCLibLogger.LogInfo($"Advertising VCC Api as {serviceProfile.InstanceName} on port {ApiServerPort}");

            // Settings can be null when loading fails. In that case the window opens the settings
            // error page, and Setup and analytics are skipped.
            var settings = Settings.Load();

            // Final logger at Verbose level. The listener forwards every non-Verbose event to the
            // frontend as a "log" WebSocket message, and Wait blocks the logging call until the
            // send finishes.
            var serilogConfig = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.LogListener(
                    (dataString, level) =>
                    {
                        if (level == LogEventLevel.Verbose) return;
                        Task.Run(async () => await Server.SendWSMessage(new WSMessage
                        {
                            messageType = "log",
                            data = dataString
                        })).Wait();
                    },
                    null
                    )
                .WriteTo.File(VRCLibLogger.LogPath, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, shared: true, retainedFileCountLimit: 31, rollingInterval: RollingInterval.Infinite)
                .Enrich.FromLogContext();

            // Debug and higher become Sentry breadcrumbs, and Error and higher become events, half
            // of which are sampled. PII is sent only when settings allow it, and never when
            // settings failed to load.
            serilogConfig
                .WriteTo.Sentry(o =>
                {
                    // Debug and higher are stored as breadcrumbs (default is Information)
                    o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
                    // Error and higher is sent as event (default is Error)
                    o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                    o.Dsn = "https://YOUR_SENTRY_PUBLIC_KEY@sentry.example/0";
                    o.Environment = "dotnet";
                    o.AttachStacktrace = true;
                    o.SampleRate = 0.5f;
                    o.SendDefaultPii = settings?.allowPii ?? false;
                });

            VRCLibLogger.SetLoggerDirectly(serilogConfig.CreateLogger());

            var webAppURL = _devMode ? "http://localhost:3000/project" : WebAppStaticURL + "project";
            if (settings == null)
            {
                VRCLibLogger.LogError("Failed to load settings at " + Settings.DefaultPath);
                webAppURL = _devMode ? "http://localhost:3000/error/settingsError" : WebAppStaticURL + "error/settingsError";
            }
            else
            {
                // Setup runs only with valid settings, because it initializes the database and
                // syncs templates.
                Setup();
                Amplitude.Initialize("YOUR_AMPLITUDE_API_KEY");
                Amplitude.Instance.SetBuildVersion(VCCUpdater.GetInstalledVersion());
                Amplitude.Send("VCC_Initialize", null, Amplitude.AnalyticsEventOptions.None);
            }

            // CreateWindow reads the saved size and position from settings.
            MainWindow = CreateWindow(WindowTitle, _devMode, default);
            // On Windows, resize events during a drag start a single poller that enforces the
            // minimum size once the mouse button is released. On other systems the minimum is
            // enforced on every size event.
            MainWindow.WindowSizeChangedHandler += (_, _) =>
            {
                if (OperatingSystem.IsWindows())
                {
                    if (isResizing) return;
                    isResizing = true;
                    Task.Run(CheckForMouseUp, resizeToken.Token);
                }
                else
                {
                    EnsureMinimumWindowSize();
                }
            };
            MainWindow.WindowLocationChangedHandler += (_, _) => _debouncedSaveSizeAndPosition();

            MainWindow.Load(webAppURL);

            // Location is applied again once the native window exists. It is applied only when
            // both x and y are positive, so a saved position such as (0, 300) is not restored
            // here.
            void OnMainWindowCreated(object _, EventArgs _e)
            {
                settings = Settings.Load();
                if (settings?.windowSizeData is { x: > 0, y: > 0 })
                {
                    MainWindow.Location = new Point(settings.windowSizeData.x, settings.windowSizeData.y);
                }
            }

            MainWindow.WindowCreated += OnMainWindowCreated;
            // Enforces the 975×600 minimum at startup, which also schedules a save.
            EnsureMinimumWindowSize();

            _ = Task.Run(UpdateChecker.CheckForUpdates);

            // The deep link from the command line is opened only once the frontend has connected.
            // It is cleared after handling, so a later reconnection does not open it again.
            Server.OnFrontendConnected += (_, _) =>
            {
                // Cleared before it is handled, so a reconnecting frontend does not handle it twice.
                var url = Interlocked.Exchange(ref customSchemeUrl, null);
                if (url == null) return;

                _ = Task.Run(async () =>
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

            // Returning false lets the window close after Cleanup has run.
            MainWindow.WindowClosing += (_, _) =>
            {
                Cleanup();
                return false;
            };

            MainWindow.WaitForClose();
            // Environment.Exit also raises ProcessExit, which then skips work because _cleanedUp
            // is already set.
            Environment.Exit(0);
        }

        /// <summary>
        /// Looks only at answers naming the _vccapi._tcp service and reads other instances' ports
        /// from the SRV additional records. Ports equal to this instance's own port, or already in
        /// VCCInstances, are skipped. A new port seen within one second of launch, or equal to
        /// InitialApiServerPort, means another copy was running first. Example: the first copy
        /// holds 5477, so a second launch gets another port, sees 5477 and exits. Other ports are
        /// only recorded. Errors are swallowed so that no answer can stop startup.
        /// </summary>
        private static void MDNSAnswerReceived(object sender, MessageEventArgs evt)
        {
            var response = evt.Message;
            try
            {
                if (response.Answers.Any(r => r.CanonicalName.Contains(VCCApiMDNSServiceName)) == false) return;
                foreach (var record in response.Answers.Where(r => r.CanonicalName.Contains(VCCApiMDNSServiceName)))
                {
                    try
                    {
                        // the additional record is really the only thing we need out of this
                        foreach (var addRecord in response.AdditionalRecords.OfType<SRVRecord>())
                        {
                            var recordPort = addRecord.Port;

                            if (VCCInstances.Contains(recordPort) || (ApiServerPort == recordPort)) continue;

                            VRCLibLogger.LogVerbose($"Discovered VCC API instance on port {recordPort}");
                            VCCInstances.Add(recordPort);

                            if ((DateTime.Now - _launchTime).TotalSeconds < 1 || (recordPort == InitialApiServerPort))
                            {
                                CheckIfDeepLinking(recordPort);
                                VRCLibLogger.LogVerbose("VCC is already open, closing this instance");
                                Environment.Exit(0);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        VRCLibLogger.LogVerbose($"no SRV Records found in not parse answer from {evt.RemoteEndPoint}");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Without a deep link this returns, and the caller's Environment.Exit follows. Otherwise
        /// it posts the URL to the other instance's openUrl endpoint, with Origin set to this
        /// instance's API URL, waits synchronously and exits. If the post throws, the exception
        /// reaches the per-record catch in MDNSAnswerReceived, and the caller's exit is not
        /// reached.
        /// </summary>
        private static void CheckIfDeepLinking(int port)
        {
            if (string.IsNullOrWhiteSpace(DeepLinkUrl)) return;
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Origin", ApiServerURL);
            var postUrl = $"http://localhost:{port}/api/commands/openUrl";
            var data = new OpenUrlRequest()
            {
                url = DeepLinkUrl
            };
            httpClient.PostAsJsonAsync(postUrl, data).GetAwaiter().GetResult();
            VRCLibLogger.LogInfo($"Deep link {DeepLinkUrl} opened, closing this instance");
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs Cleanup only if the WindowClosing path has not already done so.
        /// </summary>
        private static void ProcessExit(object sender, EventArgs e)
        {
            if (_cleanedUp) return;
            Cleanup();
        }

        /// <summary>
        /// Stops the API server, the static server (outside dev mode), the resize poller, the
        /// database, the mDNS advertisement and the query loop, in that order. An exception skips
        /// the remaining steps, yet _cleanedUp is still set, so no retry happens.
        /// </summary>
        private static void Cleanup()
        {
            try
            {
                Server.Close(); // Close api server
                if (!_devMode)
                    StaticFileServer.Close(); // Close webapp server

                resizeToken.Cancel();

                VCCDatabase.Instance.Teardown();

                ServiceDiscovery?.Unadvertise();
                ServiceDiscovery?.Dispose();
                MulticastService?.Stop();

                dnsRefreshToken.Cancel();
            }
            catch (Exception)
            {
            }
            finally
            {
                _cleanedUp = true;
            }
        }

        /// <summary>
        /// Uses the saved size and location when both width and height are positive, and otherwise
        /// 1300×800 centered. Dev mode enables dev tools, while production disables the context
        /// menu.
        /// </summary>
        private static PhotinoWindow CreateWindow(string windowTitle, bool devMode, Size windowSize = default, PhotinoWindow parent = null)
        {
            var window = new PhotinoWindow(parent)
            {
                IconFile = IconPath,
                Title = windowTitle,
                UseOsDefaultSize = false,
                Resizable = true
            };

            var settings = Settings.Load();
            if (settings?.windowSizeData is { width: > 0, height: > 0 })
            {
                window.Size = new Size(settings.windowSizeData.width, settings.windowSizeData.height);
                window.Location = new Point(settings.windowSizeData.x, settings.windowSizeData.y);
            }
            else
            {
                window.Size = new Size(1300, 800);
                window.Centered = true;
            }

            // Don't show context menu in prod
            if (devMode)
                window.SetDevToolsEnabled(true);
            else
                window.SetContextMenuEnabled(false);

            return window;
        }

        /// <summary>
        /// Only logs the URL. Deep links from the command line go through
        /// VCCSchemeHandlers.HandleCustomUrl instead.
        /// </summary>
        public static void HandleCustomUrl(Uri url)
        {
            VRCLibLogger.LogInfo($"HandleCustomUrl called with {url}");
        }

        /// <summary>
        /// Polls every 50 ms and treats a GetAsyncKeyState result of 0 for the left button as
        /// released. It then clears isResizing, which ends the loop on the next check, and enforces
        /// the minimum size. It is started only on Windows.
        /// </summary>
        private static async Task CheckForMouseUp()
        {
            while (isResizing)
            {
                if (VRC.CreatorCompanion.Core.Utilities.GetAsyncKeyState((int)VirtualKeyStates.VK_LBUTTON) == 0)
                {
                    isResizing = false;
                    EnsureMinimumWindowSize();
                }

                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Each dimension is checked separately, so a 900×700 window becomes 975×700. It always
        /// schedules a debounced save, so every resize path ends up stored.
        /// </summary>
        private static void EnsureMinimumWindowSize()
        {
            var currentSize = MainWindow.Size;
            var minimumSize = new Size(975, 600);

            if (currentSize.Width < minimumSize.Width)
            {
                MainWindow.SetWidth(minimumSize.Width);
            }

            if (currentSize.Height < minimumSize.Height)
            {
                MainWindow.SetHeight(minimumSize.Height);
            }

            _debouncedSaveSizeAndPosition();
        }

        /// <summary>
        /// Reloads settings from disk before overwriting size and position, so other fields keep
        /// their stored values. If loading fails, nothing is saved.
        /// </summary>
        private static void SaveSizeAndPosition()
        {
            Settings settings = Settings.Load();

            if (settings == null) return;

            var currentSize = MainWindow.Size;
            var currentPosition = MainWindow.Location;

            settings.windowSizeData.width = currentSize.Width;
            settings.windowSizeData.height = currentSize.Height;

            settings.windowSizeData.x = currentPosition.X;
            settings.windowSizeData.y = currentPosition.Y;

            settings.Save();
        }

        /// <summary>
        /// --release is nullable, so leaving it out keeps VCC.IsReleaseVersion unchanged. The first
        /// positional value is taken as the URL to open.
        /// </summary>
        public class Options
        {
            [Option('d', "dev-mode", Required = false, HelpText = "Start in Dev Mode for React.")]
            public bool DevMode { get; set; }

            [Option('r', "release", Required = false, HelpText = "Set the release mode. True = Release, False = Beta.")]
            public bool? Release { get; set; } = null;

            [Value(0, MetaName = "urlToOpen", Required = false)]
            public string Url { get; set; }
        }

        /// <summary>
        /// Initializes the database, then syncs each bundled template folder into the official
        /// template path by folder name. A missing folder is copied. An existing folder with no
        /// manifest found by name is replaced. An existing folder is also replaced when the bundled
        /// semantic version is greater, for example 1.2.0 over 1.1.5. An equal or newer official
        /// version is left alone. A missing bundled Templates folder throws, which ends in Main's
        /// crash page.
        /// </summary>
        private static void Setup()
        {
            VCCDatabase.Instance.Initialize();

            // Make sure all official templates are present before starting
            var BundledTemplatesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
            var bundledTemplatePaths = Directory.GetDirectories(BundledTemplatesDir);
            var bundledTemplateNames = bundledTemplatePaths.Select(t => Path.GetFileName(t)).ToArray();
            var officialTemplateNames = (
                Directory.Exists(Templates.OfficialTemplatePath) ? Directory.GetDirectories(Templates.OfficialTemplatePath) : new string[] { }
                ).Select(t => Path.GetFileName(t)).ToArray();

            for (int i = 0; i < bundledTemplatePaths.Length; i++)
            {
                var templatePath = bundledTemplatePaths[i];

                if (Array.IndexOf(officialTemplateNames, bundledTemplateNames[i]) == -1)
                {
                    VRCLibLogger.LogInfo("Copying new bundled template " + bundledTemplateNames[i]);
                    DirectoryCopy(templatePath, bundledTemplateNames[i]);
                    continue;
                }

                VRC.PackageManagement.Core.Templates.Manifest bundledTemplateManifest = VRC.PackageManagement.Core.Templates.GetManifestInDir(templatePath);
                VRC.PackageManagement.Core.Templates.Manifest officialTemplateManifest = VRC.PackageManagement.Core.Templates.GetManifestByName(bundledTemplateNames[i]);

                if (officialTemplateManifest == null)
                {
                    VRCLibLogger.LogInfo("Copying new bundled template " + bundledTemplateNames[i]);
                    DirectoryCopy(templatePath, bundledTemplateNames[i], true);
                    continue;
                }

                if (SemanticVersioning.Version.Parse(bundledTemplateManifest.version) > SemanticVersioning.Version.Parse(officialTemplateManifest.version))
                {
                    VRCLibLogger.LogInfo("Updating bundled template " + bundledTemplateNames[i] + " to " + bundledTemplateManifest.version);
                    DirectoryCopy(templatePath, bundledTemplateNames[i], true);
                    continue;
                }
            }
        }

        /// <summary>
        /// With clean set, the existing target is deleted recursively first, so files removed from
        /// the bundled template do not linger. Without clean, the target is expected not to exist
        /// yet.
        /// </summary>
        internal static void DirectoryCopy(string source, string name, bool clean = false)
        {
            string templateDir = Path.Combine(Templates.OfficialTemplatePath, name);
            if (clean)
            {
                Directory.Delete(templateDir, true);
            }
            VRC.PackageManagement.Core.Utilities.DirectoryCopy(source, Path.Combine(Templates.OfficialTemplatePath, name), true);
        }
    }
}
