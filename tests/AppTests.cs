/*
 * Runs the app end to end and checks it from outside: each test starts it through RunningApp,
 * calls its HTTP API with Get, Post and Delete, sends WebSocket messages with Send, and waits for
 * the messages the app pushes back or for lines in its console output. The app's data folder is a
 * temporary one unless a test passes its own, which lets a test seed settings, repos or templates
 * before the start or reuse the folder after a restart. CreateProject and CopyFolder in
 * ProjectTests are shared with the package and Unity tests. PackageTests serve their own
 * repository from this machine over HttpListener, and UpdateTests start an update-server stub on a
 * fixed port that the app reaches through VCC_UPDATE_FEED.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Xunit;

namespace VCCApp.Tests;

public class StartAndSettingsTests
{
    [Fact]
    public void StartsServesPageApiAndWebSocketAndRefusesRequestsWithoutOrigin()
    {
        using var app = new RunningApp();
        // The test waits for the app's first pushed messages, a welcome and a log, before it
        // requests anything.
        app.WaitForMessage("welcome");
        app.WaitForMessage("log");
        var staticUrl = RunningApp.WaitUntil(() => System.Text.RegularExpressions.Regex.Match(app.Out(), @"showing (http://localhost:\d+/)project").Groups[1].Value is { Length: > 0 } u ? u : null);
        using var plain = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var outside = Path.Combine(app.DataPath, "outside.json");
        File.WriteAllText(outside, "{}");
        Assert.Equal(HttpStatusCode.NotFound, plain.GetAsync(staticUrl + outside).Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, plain.GetAsync(staticUrl + "missing.js").Result.StatusCode);
        // The project page itself is served and holds the WebSocket code the page uses.
        Assert.Contains("WebSocket", plain.GetStringAsync(staticUrl + "project").Result);
        // The plain client sends none of the headers that RunningApp's own calls may add, and the
        // API then answers 500 instead of returning the settings.
        Assert.Equal(HttpStatusCode.InternalServerError, plain.GetAsync(app.Api("/settings")).Result.StatusCode);
        // The platform endpoint reports linux, the system these tests run on.
        Assert.Equal("linux", app.Get("/info/platform").GetProperty("data").GetProperty("platform").GetString());
        // The logs endpoint returns the log text, which already holds the line written when the
        // API starts advertising itself.
        Assert.Contains("Advertising VCC Api", app.Get("/logs").GetProperty("data").GetString());

        // A message longer than one read; then messages large enough that their sends finish on
        // other threads, and a settings change sent from another thread meanwhile.
        var longText = new string('x', 6000);
        app.Send($"{{\"messageType\":\"log\",\"data\":\"{longText}\"}}");
        // This passes only if all 6000 characters come back inside one log message, so the parts
        // of that single frame were joined before the message was handled.
        app.WaitForMessage("log", d => d.GetString()!.Contains(longText));
        for (var i = 0; i < 5; i++)
        {
            // 8 << 20 is 8,388,608, so each message carries about 8 MiB of 'y' after its index,
            // for example "large 0yyy…".
            app.Send($"{{\"messageType\":\"log\",\"data\":\"large {i}{new string('y', 8 << 20)}\"}}");
            // The settings change is posted after the third large message, while the sends of the
            // earlier ones may still be running.
            if (i == 2)
                app.Post("/settings/pii", new { piiState = true });
        }
        // The change must still be broadcast as settingsChanged, with the longer limit of 15 given
        // to WaitForMessage because of the large messages queued ahead of it.
        app.WaitForMessage("settingsChanged", d => d.GetString()!.Contains("\"allowPii\": true"), 15);
        // Each of the five large messages must still arrive; "large {i}y" matches because the
        // first 'y' directly follows the index.
        for (var i = 0; i < 5; i++)
            app.WaitForMessage("log", d => d.GetString()!.Contains($"large {i}y"), 15);
    }

    [Fact]
    public void DevModeAndBetaFlagsChangeWhatTheWindowShows()
    {
        // With these arguments the window gets the title Beta and loads port 3000 instead of the
        // app's own static server, as the console line printed for the window shows.
        using var app = new RunningApp(null, null, true, "-d", "-r", "false");
        RunningApp.WaitUntil(() => app.Out().Contains("Beta: showing http://localhost:3000/project") ? "ok" : null);
    }

    [Fact]
    public void SettingsEndpointsSaveAndAnnounceChanges()
    {
        using var app = new RunningApp();
        // The unity-hub file in the stubs folder serves as a Unity Hub path that exists.
        var hub = Path.Combine(RunningApp.Stubs, "unity-hub");
        // Each settings endpoint is posted in turn; the values are read back together further
        // down.
        Assert.True(app.Post("/settings/pii", new { piiState = true }).GetProperty("success").GetBoolean());
        app.Post("/settings/trackCommunityRepos", new { trackCommunityReposState = false });
        app.Post("/settings/showPreReleasePackages", new { showPreReleasePackages = true });
        app.Post("/settings/defaultProjectsFolder", new { defaultProjectPath = "/tmp/somewhere" });
        app.Post("/settings/projectBackupPath", new { projectBackupPath = "/tmp/backups" });
        // An empty path and a path that does not exist are rejected with different errors, and
        // neither is saved, so the stub hub posted next is the value read back.
        Assert.Equal("Path is empty", app.Post("/settings/pathToUnityHub", new { pathToUnityHub = "" }).GetProperty("error").GetString());
        Assert.Equal("Invalid path", app.Post("/settings/pathToUnityHub", new { pathToUnityHub = "/no/hub" }).GetProperty("error").GetString());
        app.Post("/settings/pathToUnityHub", new { pathToUnityHub = hub });
        var settings = app.Get("/settings").GetProperty("data");
        Assert.True(settings.GetProperty("allowPii").GetBoolean());
        Assert.False(settings.GetProperty("trackCommunityRepos").GetBoolean());
        Assert.True(settings.GetProperty("showPrereleasePackages").GetBoolean());
        Assert.Equal("/tmp/somewhere", settings.GetProperty("defaultProjectPath").GetString());
        Assert.Equal("/tmp/backups", settings.GetProperty("projectBackupPath").GetString());
        Assert.Equal(hub, settings.GetProperty("pathToUnityHub").GetString());
        // The settingsChanged broadcast carries the saved settings, the new backup path among
        // them.
        app.WaitForMessage("settingsChanged", d => d.GetString()!.Contains("/tmp/backups"));
    }

    [Fact]
    public void CommandsBackUpAndClearSettingsAndCheckTheirInput()
    {
        using var app = new RunningApp();
        app.Post("/settings/pii", new { piiState = true });
        app.Post("/commands/backupSettings", new { });
        app.Post("/commands/backupSettings", new { });
        // After two backups a file named settings-old-2.json exists and still holds the PII choice
        // made before them.
        Assert.Contains("\"allowPii\": true", File.ReadAllText(Path.Combine(app.DataPath, "settings-old-2.json")));
        Assert.True(app.Post("/commands/clearSettings", new { }).GetProperty("success").GetBoolean());
        // Clearing the settings returns allowPii to false.
        Assert.False(app.Get("/settings").GetProperty("data").GetProperty("allowPii").GetBoolean());
        // A folder that does not exist cannot be opened and gives this error.
        Assert.Equal("Failed to open folder", app.Post("/commands/openFolder", new { path = "/no/folder" }).GetProperty("error").GetString());
        // A URL that parses but has an ftp scheme is refused, while a string that is no URL at all
        // gets a separate error.
        Assert.Equal("Unsupported scheme", app.Post("/commands/openUrl", new { url = "ftp://localhost/" }).GetProperty("error").GetString());
        Assert.Equal("Invalid url", app.Post("/commands/openUrl", new { url = "nothing" }).GetProperty("error").GetString());
        // No display here, so the picker reports an error instead of a path or a cancel.
        Assert.True(app.Post("/commands/openFolderPicker", new { startingPath = app.DataPath }).GetProperty("data").GetProperty("IsError").GetBoolean());
        app.Dispose(); // closeVCC
        // Closing through Dispose must end the process with exit code 0.
        Assert.Equal(0, app.Process.ExitCode);
    }

    [Fact]
    public void WindowSizeIsKeptAboveTheMinimumAndSaved()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        // The seeded window is 900 wide and 700 high at position (40, 30).
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"windowSizeData\":{\"width\":900,\"height\":700,\"x\":40,\"y\":30}}");
        using var app = new RunningApp(data);
        // A width of 900 is below the minimum and comes back saved as 975; the test waits until
        // the saved settings show it.
        RunningApp.WaitUntil(() => app.Get("/settings").GetProperty("data").GetProperty("windowSizeData").ToString().Contains("\"width\":975") ? "ok" : null);
        var size = app.Get("/settings").GetProperty("data").GetProperty("windowSizeData");
        // Only the width changes: height 700 and position (40, 30) are kept as seeded.
        Assert.Equal((700, 40, 30), (size.GetProperty("height").GetInt32(), size.GetProperty("x").GetInt32(), size.GetProperty("y").GetInt32()));
    }

    [Fact]
    public void BrokenSettingsOpenTheSettingsErrorPage()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        // "{broken" is not valid JSON, so the settings cannot be read at start.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{broken");
        using var app = new RunningApp(data);
        // Instead of the normal page the window loads the settings error page, seen in the console
        // line printed for the window.
        RunningApp.WaitUntil(() => app.Out().Contains("/error/settingsError") ? "ok" : null);
        // The settings endpoint then answers with an error instead of data.
        Assert.Equal("Settings file invalid", app.Get("/settings").GetProperty("error").GetString());
    }

    [Fact]
    public void ACrashShowsTheCrashPageWithTheLog()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        // An earlier run logs a link that holds markup.
        using (var earlier = new RunningApp(data))
            earlier.Get("/packages/repos/info?url=http://localhost:1/%3Cb%3Ebold%3C/b%3E.json");
        // A file where the bundled template folder must go makes the start fail.
        Directory.Delete(Path.Combine(data, "OfficialTemplates", "Blank"), true);
        // A file now stands where the Blank template folder goes, so the next start fails.
        File.WriteAllText(Path.Combine(data, "OfficialTemplates", "Blank"), "");
        using var app = new RunningApp(data, null, false);
        // The crash page is written through LoadRawString, so its closing </html> in the console
        // output shows that the whole page was printed.
        RunningApp.WaitUntil(() => app.Out().Contains("</html>") ? "ok" : null);
        // The page names the log path under the data folder passed to this run.
        Assert.Contains("The log is at: " + Path.Combine(data, "Logs", "vcc.log"), app.Out());
        Assert.Contains("crashed:", app.Out());
        // Log text on the page is HTML-escaped: the earlier <b> tag shows as &lt;b&gt; and never
        // as raw markup.
        Assert.Contains("&lt;b&gt;bold", app.Out());
        Assert.DoesNotContain("<b>bold", app.Out());
        app.Process.Kill();
    }

    [Fact]
    public void ASecondCopyForwardsItsDeepLinkToTheFirstAndExits()
    {
        using var app = new RunningApp();
        // The second copy shares the first one's data folder and is started with a deep link whose
        // url is percent-encoded and whose header comes as "X-Key:abc".
        using var second = new RunningApp(app.DataPath, null, false, "vcc://vpm/addRepo?url=http%3A%2F%2Flocalhost%3A8000%2Findex.json&headers[]=X-Key:abc");
        // The second copy must exit on its own within 30000 ms after handing on the link.
        Assert.True(second.Process.WaitForExit(30000));
        var repo = app.WaitForMessage("addRepo");
        Assert.Equal("http://localhost:8000/index.json", repo.GetProperty("url").GetString());
        Assert.Equal("abc", repo.GetProperty("headers").GetProperty("X-Key").GetString());
    }
}

public class ProjectTests
{
    internal static string CreateProject(RunningApp app, string name)
    {
        // The first template listed is used, whichever it is.
        var template = app.Get("/templates").GetProperty("data")[0].GetProperty("path").GetString();
        var path = Path.Combine(app.DataPath, "Projects", name);
        app.Post("/projects", new { templatePath = template, projectPath = path });
        // The id is read from the createProject message whose path matches, so messages for other
        // projects are skipped.
        return app.WaitForMessage("createProject", d => d.GetProperty("data").GetProperty("path").GetString() == path)
            .GetProperty("data").GetProperty("id").GetString();
    }

    [Fact]
    public void ProjectsAreCreatedAddedFavouredRemovedAndKeptAcrossRestarts()
    {
        string data;
        using (var app = new RunningApp())
        {
            data = app.DataPath;
            // Projects are made under data/Projects, and that folder is set as the default
            // projects folder.
            app.Post("/settings/defaultProjectsFolder", new { defaultProjectPath = Path.Combine(data, "Projects") });
            var one = CreateProject(app, "One");
            CreateProject(app, "Two");
            // A new project has a Packages/vpm-manifest.json.
            Assert.True(File.Exists(Path.Combine(data, "Projects", "Two", "Packages", "vpm-manifest.json")));
            var taken = app.Post("/projects/validatePath", new { projectFolder = Path.Combine(data, "Projects"), projectName = "One" });
            // A name that is already taken comes back as data with a message rather than as a
            // failed call.
            Assert.Contains("already exists", taken.GetProperty("data").GetProperty("message").GetString());
            // An empty project name fails, while a free name such as Three passes.
            Assert.False(app.Post("/projects/validatePath", new { projectFolder = data, projectName = "" }).GetProperty("success").GetBoolean());
            Assert.True(app.Post("/projects/validatePath", new { projectFolder = data, projectName = "Three" }).GetProperty("success").GetBoolean());

            var copy = Path.Combine(data, "Elsewhere", "Copy");
            // Combining the copy path with ".." creates only the Elsewhere parent; CopyFolder then
            // makes Copy itself.
            Directory.CreateDirectory(Path.Combine(copy, ".."));
            CopyFolder(Path.Combine(data, "Projects", "One"), copy);
            Assert.True(app.Post("/projects/existing", new { projectPath = copy }).GetProperty("success").GetBoolean());
            // Adding the same folder a second time is refused.
            Assert.Equal("Project was already added", app.Post("/projects/existing", new { projectPath = copy }).GetProperty("error").GetString());
            Directory.CreateDirectory(Path.Combine(data, "Plain", "Folder"));
            // A folder that holds only an empty subfolder is not taken as a project.
            Assert.Equal("Invalid project", app.Post("/projects/existing", new { projectPath = Path.Combine(data, "Plain") }).GetProperty("error").GetString());

            // The favourite call returns the project, and its Favorite flag is now true.
            Assert.True(app.Post($"/projects/favorite?projectId={one}", new { }).GetProperty("data").GetProperty("Favorite").GetBoolean());
            // Project Two's id is looked up by its path before it is removed from the list.
            var two = app.Get($"/projects/project?path={Path.Combine(data, "Projects", "Two")}").GetProperty("data").GetProperty("ProjectId").GetString();
            Assert.True(app.Delete("/projects", new { id = two }).GetProperty("success").GetBoolean());
        }

        using var restarted = new RunningApp(data);
        var projects = restarted.Get("/projects").GetProperty("data").EnumerateArray().ToList();
        // After a restart on the same data folder the list holds One and then Copy, in that order,
        // and Two stays removed.
        Assert.Equal(new[] { "One", "Copy" }, projects.Select(p => p.GetProperty("Name").GetString()));
        Assert.True(projects[0].GetProperty("Favorite").GetBoolean());
    }

    [Fact]
    public void BackupZipsTheProjectWithoutItsLibrary()
    {
        using var app = new RunningApp();
        var id = CreateProject(app, "Backed");
        // A Library folder with a file in it is added, so the backup has something to leave out.
        Directory.CreateDirectory(Path.Combine(app.DataPath, "Projects", "Backed", "Library"));
        File.WriteAllText(Path.Combine(app.DataPath, "Projects", "Backed", "Library", "cache.bin"), "x");
        app.Post("/projects/backup", new { id });
        app.WaitForMessage("backupProject");
        // The zip goes to the Project Backups folder and its name starts with the project name;
        // Single also asserts that exactly one such zip exists.
        var zip = Directory.GetFiles(Path.Combine(app.DataPath, "Project Backups"), "Backed*.zip").Single();
        // Backslashes are turned into slashes so entry names compare the same whichever separator
        // the zip used.
        var entries = ZipFile.OpenRead(zip).Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains(entries, e => e.EndsWith("ProjectSettings/ProjectVersion.txt"));
        Assert.DoesNotContain(entries, e => e.Contains("Library/"));
        // A well-formed id of 24 hex digits that belongs to no project gives this error.
        Assert.Equal("Project not found", app.Post("/projects/backup", new { id = "0123456789abcdef01234567" }).GetProperty("error").GetString());
    }

    internal static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Files are copied first, each creating its parent folders; File.Copy throws if a target
        // file already exists.
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Folders are created afterwards so that empty ones are copied too.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
    }
}

public class PackageTests
{
    /// <summary>Serves a repository listing and its package zips from this machine, recording each request's X-Key header.</summary>
    private sealed class RepoServer : IDisposable
    {
        public readonly string Url;
        public readonly List<string> Keys = new();
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _files = new();

        public RepoServer()
        {
            // Port 0 makes the system choose a free port; its number is read and the TCP listener
            // is stopped so HttpListener can bind to that port.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            // Url must be set before Package is called, because each manifest's download url is
            // built from it.
            Url = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            // base has no dependencies, addon needs base 1.0.0, and legacy names the legacy folder
            // Assets\OldThing.
            var packages = new Dictionary<string, object>
            {
                ["com.test.base"] = Package("com.test.base", new()),
                ["com.test.addon"] = Package("com.test.addon", new() { ["com.test.base"] = "1.0.0" }),
                ["com.test.legacy"] = Package("com.test.legacy", new(), new Dictionary<string, string> { ["Assets\\OldThing"] = "" }),
            };
            // index.json lists every package with its versions and names this server's own URL.
            _files["index.json"] = JsonSerializer.SerializeToUtf8Bytes(new { name = "Test Repo", id = "com.test.repo", url = Url + "index.json", author = "tests", packages });
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The X-Key header of each request is recorded, null when it is absent, under
                    // a lock because the listener loop and the test thread both use the list.
                    lock (Keys) Keys.Add(context.Request.Headers["X-Key"]);
                    // The leading slash is trimmed from the path, so "/com.test.base.zip" looks up
                    // "com.test.base.zip"; an unknown name gets 404 with no body.
                    var name = context.Request.Url!.AbsolutePath.TrimStart('/');
                    context.Response.StatusCode = _files.ContainsKey(name) ? 200 : 404;
                    if (_files.TryGetValue(name, out var bytes)) context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
        }

        private object Package(string name, Dictionary<string, string> dependencies, Dictionary<string, string> legacyFolders = null)
        {
            var manifest = new Dictionary<string, object>
            {
                ["name"] = name, ["displayName"] = name, ["version"] = "1.0.0", ["description"] = "test package",
                ["url"] = $"{Url}{name}.zip", ["vpmDependencies"] = dependencies,
            };
            // legacyFolders appears in the manifest only when it is passed in.
            if (legacyFolders != null) manifest["legacyFolders"] = legacyFolders;
            using var zip = new MemoryStream();
            // The archive is disposed before ToArray so its directory is written into the stream;
            // ToArray still works on a MemoryStream after it is closed.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("package.json").Open())) writer.Write(JsonSerializer.Serialize(manifest));
                using (var writer = new StreamWriter(archive.CreateEntry("Runtime/Code.cs").Open())) writer.Write("// " + name);
            }
            // Each package's zip is stored under "<name>.zip", the same name its manifest url
            // points to.
            _files[name + ".zip"] = zip.ToArray();
            // Each package has a single version, 1.0.0, whose entry is the same manifest that is
            // inside its zip.
            return new { versions = new Dictionary<string, object> { ["1.0.0"] = manifest } };
        }

        public void Dispose() => _listener.Close();
    }

    private static List<string> Ids(JsonElement response) =>
        (response.ValueKind == JsonValueKind.Object ? response.GetProperty("data") : response).EnumerateArray().Select(p => p.GetProperty("Id").GetString()).ToList();

    [Fact]
    public void ReposAndLocalPackagesAreAddedListedAndRemoved()
    {
        using var server = new RepoServer();
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "Repos"));
        // The official repo is seeded before the start with a release 2.0.0 and a pre-release
        // 2.1.0-beta.1 of one package.
        File.WriteAllText(Path.Combine(data, "Repos", "official.json"),
            "{\"name\":\"Official\",\"id\":\"official\",\"packages\":{\"com.test.official\":{\"versions\":{\"2.0.0\":{\"name\":\"com.test.official\",\"version\":\"2.0.0\"},\"2.1.0-beta.1\":{\"name\":\"com.test.official\",\"version\":\"2.1.0-beta.1\"}}}}}");
        using var app = new RunningApp(data);
        // With pre-releases hidden only the 2.0.0 entry is listed.
        Assert.Equal(new[] { "com.test.official" }, Ids(app.Get("/packages/official")));
        app.Post("/settings/showPreReleasePackages", new { showPreReleasePackages = true });
        // Once pre-releases are shown, the beta adds a second entry.
        Assert.Equal(2, Ids(app.Get("/packages/official")).Count);
        Assert.Empty(Ids(app.Get("/packages/curated")));

        var index = server.Url + "index.json";
        // Repo info is fetched with the header given as "X-Key:abc".
        Assert.Equal("Test Repo", app.Get($"/packages/repos/info?url={index}&headers[]=X-Key:abc").GetProperty("data").GetProperty("name").GetString());
        // A listing the server answers with 404 gives this error.
        Assert.Equal("Failed to load repo", app.Get($"/packages/repos/info?url={server.Url}missing.json").GetProperty("error").GetString());
        Assert.False(app.Get($"/packages/repos/exists?url={index}").GetProperty("data").GetBoolean());
        Assert.True(app.Post("/packages/repos", new Dictionary<string, object> { ["url"] = index, ["headers"] = new Dictionary<string, string> { ["X-Key"] = "abc" } }).GetProperty("success").GetBoolean());
        // The last request the server saw carried the header that was passed when the repo was
        // added.
        Assert.Equal("abc", server.Keys.Last());
        // Adding the same URL again fails.
        Assert.Equal("Failed to add repo", app.Post("/packages/repos", new { url = index }).GetProperty("error").GetString());
        Assert.True(app.Get($"/packages/repos/exists?url={index}").GetProperty("data").GetBoolean());
        Assert.Equal("com.test.repo", app.Get("/packages/repos").GetProperty("data")[0].GetProperty("id").GetString());
        // All three packages of the test repo are listed under its id.
        Assert.Equal(3, Ids(app.Get("/packages/repos/packages?repo=com.test.repo")).Count);
        Assert.True(app.Delete("/packages/repos", new { repoId = "com.test.repo" }).GetProperty("success").GetBoolean());
        Assert.Empty(app.Get("/packages/repos").GetProperty("data").EnumerateArray());

        var local = Path.Combine(data, "LocalPackage");
        Directory.CreateDirectory(local);
        // A folder with just a package.json naming the package and its version is enough to add as
        // a user package.
        File.WriteAllText(Path.Combine(local, "package.json"), "{\"name\":\"com.test.local\",\"version\":\"0.1.0\"}");
        app.Post("/packages/user", new { packageFolder = local });
        Assert.Equal(new[] { "com.test.local" }, Ids(app.Get("/packages/user")));
        app.Delete("/packages/user", new { packageFolder = local });
        Assert.Empty(Ids(app.Get("/packages/user")));
    }

    [Fact]
    public void ProjectPackagesAreAddedWithTheirDependenciesAndRemoved()
    {
        using var server = new RepoServer();
        using var app = new RunningApp();
        app.Post("/packages/repos", new { url = server.Url + "index.json" });
        var id = ProjectTests.CreateProject(app, "WithPackages");
        var packages = Path.Combine(app.DataPath, "Projects", "WithPackages", "Packages");

        // Before anything is installed, the changes for adding addon 1.0.0 already include its
        // dependency base at 1.0.0.
        var changes = app.Get($"/projects/packages/changes?projectId={id}&packageId=com.test.addon&packageVersion=1.0.0").GetProperty("data");
        Assert.Equal("1.0.0", changes.GetProperty("com.test.base").GetString());
        Assert.True(app.Post("/projects/packages", new { projectId = id, packageId = "com.test.addon", version = "1.0.0" }).GetProperty("success").GetBoolean());
        // Adding addon also unpacks base, whose zip holds Runtime/Code.cs.
        Assert.True(File.Exists(Path.Combine(packages, "com.test.base", "Runtime", "Code.cs")));
        Assert.Contains("com.test.addon", File.ReadAllText(Path.Combine(packages, "vpm-manifest.json")));
        // The project's manifest then holds both packages; the ids are sorted before they are
        // compared.
        Assert.Equal(new[] { "com.test.addon", "com.test.base" }, Ids(app.Post("/projects/manifest", new { id }).GetProperty("data").GetProperty("dependencies")).Order());

        Assert.True(app.Delete("/projects/packages", new { projectId = id, packageId = "com.test.addon" }).GetProperty("success").GetBoolean());
        // Removing addon deletes its folder and its entry in the manifest.
        Assert.False(Directory.Exists(Path.Combine(packages, "com.test.addon")));
        Assert.DoesNotContain("com.test.addon", File.ReadAllText(Path.Combine(packages, "vpm-manifest.json")));
    }

    [Fact]
    public void LegacyMigrationReplacesLegacyFoldersWithThePackage()
    {
        using var server = new RepoServer();
        using var app = new RunningApp();
        app.Post("/packages/repos", new { url = server.Url + "index.json" });
        var id = ProjectTests.CreateProject(app, "Legacy");
        var project = Path.Combine(app.DataPath, "Projects", "Legacy");
        // This is the folder the legacy package lists as Assets\OldThing, which the manifest
        // writes with a backslash.
        Directory.CreateDirectory(Path.Combine(project, "Assets", "OldThing"));
        app.Post("/projects/migration/legacy", new { id, inPlace = true });
        // The in-place migration reports complete, the old folder is gone, and the package is
        // installed in its place.
        Assert.Equal("complete", app.WaitForMessage("migrateProject").GetProperty("data").GetProperty("status").GetString());
        Assert.False(Directory.Exists(Path.Combine(project, "Assets", "OldThing")));
        Assert.True(File.Exists(Path.Combine(project, "Packages", "com.test.legacy", "package.json")));
    }
}

public class UnityTests
{
    [Fact]
    public void UnityIsInstalledThroughTheHubAndItsEditorsAreManaged()
    {
        using var app = new RunningApp();
        // Before a hub path is set the app finds no Unity Hub.
        Assert.False(app.Get("/info/unityHubExists").GetProperty("data").GetBoolean());
        app.Post("/settings/pathToUnityHub", new { pathToUnityHub = Path.Combine(RunningApp.Stubs, "unity-hub") });
        Assert.True(app.Get("/info/unityHubExists").GetProperty("data").GetBoolean());

        // The first install is posted on another task so the test can wait for progress and cancel
        // while that request is still open; its answer, read after the cancel, reports failure.
        var cancelled = Task.Run(() => app.Post("/commands/installUnity", new { version = "2019.4.31f1" }));
        // The cancel is sent only once the status is downloading with progress above 0, so it
        // stops an install that is under way.
        app.WaitForMessage("unityInstallStatus", d => d.GetProperty("data").GetProperty("status").GetString() == "downloading" && d.GetProperty("data").GetProperty("progress").GetDouble() > 0);
        app.Post("/commands/cancelUnityInstall", new { });
        Assert.False(cancelled.Result.GetProperty("success").GetBoolean());
        app.Post("/commands/installUnity", new { version = "2022.3.22f1" });
        // The second install must reach success within the longer limit of 60.
        app.WaitForMessage("unityInstallStatus", d => d.GetProperty("data").GetProperty("status").GetString() == "success", 60);
        // The cancelled 2019 install leaves no Editor folder under EditorsPath.
        Assert.False(Directory.Exists(Path.Combine(app.EditorsPath, "2019.4.31f1", "Editor")));

        var editors = app.Get("/unityEditors").GetProperty("data").EnumerateArray().ToList();
        var editor = Assert.Single(editors);
        // Exactly one editor is known, the 2022 one just installed.
        var path = editor.GetProperty("Path").GetString();
        Assert.True(app.Get("/unityEditors/hasRecommendedEditor").GetProperty("data").GetBoolean());
        Assert.True(app.Get("/unityEditors/hasSupportedEditor").GetProperty("data").GetBoolean());
        Assert.Equal("2022.3.22f1", app.Get($"/unityEditors/version?path={path}").GetProperty("data").GetString());
        // The hub stub is no editor, so asking for its version fails.
        Assert.False(app.Get($"/unityEditors/version?path={RunningApp.Stubs}/unity-hub").GetProperty("success").GetBoolean());
        // Adding the editor's path again is refused.
        Assert.Equal("Editor Already Added", app.Post("/unityEditors", new { path, unityVersion = "2022.3.22f1" }).GetProperty("error").GetString());
        app.Post("/unityEditors/preferred", new { path, majorVersion = "2022" });
        // The preferred editor for major version 2022 is saved in the settings.
        Assert.Contains(path, app.Get("/settings").GetProperty("data").GetProperty("preferredUnityEditors").ToString());
        Assert.True(app.Delete("/unityEditors", new { id = editor.GetProperty("Id").GetString() }).GetProperty("success").GetBoolean());
        app.Post("/unityEditors/refresh", new { });
        // After it is deleted, refreshing finds the installed editor again, so the list holds one
        // editor once more.
        Assert.Single(app.Get("/unityEditors").GetProperty("data").EnumerateArray());
    }

    [Fact]
    public void ProjectsOpenInTheEditorAndMigrateTo2022()
    {
        using var app = new RunningApp();
        app.Post("/settings/pathToUnityHub", new { pathToUnityHub = Path.Combine(RunningApp.Stubs, "unity-hub") });
        app.Post("/commands/installUnity", new { version = "2022.3.22f1" });
        app.WaitForMessage("unityInstallStatus", d => d.GetProperty("data").GetProperty("status").GetString() == "success", 60);
        var id = ProjectTests.CreateProject(app, "Opened");
        var path = Path.Combine(app.DataPath, "Projects", "Opened");

        // A version with no editor opens in the preferred editor of its major version.
        app.Post("/unityEditors/preferred", new { path = app.Get("/unityEditors").GetProperty("data")[0].GetProperty("Path").GetString(), majorVersion = "2022" });
        Assert.True(app.Post("/commands/openUnityProject", new { id, unityVersion = "2022.3.6f1" }).GetProperty("success").GetBoolean());
        // The exact version also opens, and the project is then reported as connected and listed
        // among the open projects.
        Assert.True(app.Post("/commands/openUnityProject", new { id, unityVersion = "2022.3.22f1" }).GetProperty("success").GetBoolean());
        app.WaitForMessage("projectConnected");
        Assert.Contains(path, app.Get("/projects/open").GetProperty("data").ToString());
        Assert.True(app.Post("/commands/bringProjectToFront", new { path }).GetProperty("success").GetBoolean());

        // Cancelling with no migration running gives this error.
        Assert.Equal("No migration running", app.Post("/projects/migration/2019to2022/cancel", new { }).GetProperty("error").GetString());
        // ProjectVersion.txt is rewritten to say 2019.4.31f1, so the project counts as a 2019
        // project to migrate.
        File.WriteAllText(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt"), "m_EditorVersion: 2019.4.31f1\n");
        // inPlace false migrates a copy, whose folder comes back as migratedPath.
        app.Post("/projects/migration/2019to2022", new { id, inPlace = false, version = "2022.3.22f1" });
        // The first migrateProject message whose status is no longer migrating is the result, and
        // it must be complete, with 2022.3.22f1 written in the copy's ProjectVersion.txt.
        var done = app.WaitForMessage("migrateProject", d => d.GetProperty("data").GetProperty("status").GetString() != "migrating", 60).GetProperty("data");
        Assert.Equal("complete", done.GetProperty("status").GetString());
        Assert.Contains("2022.3.22f1", File.ReadAllText(Path.Combine(done.GetProperty("migratedPath").GetString(), "ProjectSettings", "ProjectVersion.txt")));
        // The first listed process is closed by its id.
        var process = app.Get("/processes").GetProperty("data")[0].GetString();
        Assert.True(app.Post("/processes/close", new { id = process }).GetProperty("success").GetBoolean());
    }
}

public class UpdateTests
{
    [Fact]
    public void AnUpdateIsOfferedDownloadedAndStartedAndTheAppCloses()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory("vcc-test-").FullName, "installer.log");
        // The stub listens on port 5491 and is told where the installer writes its log.
        var env = new Dictionary<string, string> { ["UPDATE_SERVER_PORT"] = "5491", ["UPDATE_INSTALLER_LOG"] = log };
        // The feed offers 99.0.0, higher than the app's version, so an update is found.
        using var server = RunningApp.StartStub("update-server", env, "99.0.0");
        try
        {
            // VCC_UPDATE_FEED points the app at the stub's feed.
            using var app = new RunningApp(null, new() { ["VCC_UPDATE_FEED"] = "http://localhost:5491/latest.json" });
            Assert.True(app.WaitForMessage("updateAvailable").GetProperty("UpdateAvailable").GetBoolean());
            Assert.True(app.Get("/info/updateInfo").GetProperty("data").GetProperty("UpdateAvailable").GetBoolean());
            app.Post("/commands/update", new { });
            // The download must report progress 100 before the status says success.
            app.WaitForMessage("updateProgress", d => d.GetInt32() == 100);
            Assert.True(app.WaitForMessage("updateStatus").GetProperty("success").GetBoolean());
            // After starting the installer the app exits within 15000 ms, and the installer log
            // appearing shows that the downloaded installer ran.
            Assert.True(app.Process.WaitForExit(15000));
            RunningApp.WaitUntil(() => File.Exists(log) ? "ok" : null);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void NoUpdateWhenTheFeedOffersTheInstalledVersion()
    {
        // Port 5492 differs from the other update test's port, so the two stub servers don't
        // collide.
        var env = new Dictionary<string, string> { ["UPDATE_SERVER_PORT"] = "5492" };
        // The feed offers 2.3.0, and the app reports that no update is available.
        using var server = RunningApp.StartStub("update-server", env, "2.3.0");
        try
        {
            using var app = new RunningApp(null, new() { ["VCC_UPDATE_FEED"] = "http://localhost:5492/latest.json" });
            Assert.False(app.Get("/info/updateInfo").GetProperty("data").GetProperty("UpdateAvailable").GetBoolean());
            // The update command then answers with this text as data rather than starting a
            // download.
            Assert.Equal("Creator Companion is up to date", app.Post("/commands/update", new { }).GetProperty("data").GetString());
        }
        finally { server.Kill(); }
    }
}
