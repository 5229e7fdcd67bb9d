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
        app.WaitForMessage("welcome");
        app.WaitForMessage("log");
        var staticUrl = RunningApp.WaitUntil(() => System.Text.RegularExpressions.Regex.Match(app.Out(), @"showing (http://localhost:\d+/)project").Groups[1].Value is { Length: > 0 } u ? u : null);
        using var plain = new HttpClient();
        Assert.Contains("WebSocket", plain.GetStringAsync(staticUrl + "project").Result);
        Assert.Equal(HttpStatusCode.InternalServerError, plain.GetAsync(app.Api("/settings")).Result.StatusCode);
        Assert.Equal("linux", app.Get("/info/platform").GetProperty("data").GetProperty("platform").GetString());
        Assert.Contains("Advertising VCC Api", app.Get("/logs").GetProperty("data").GetString());
    }

    [Fact]
    public void DevModeAndBetaFlagsChangeWhatTheWindowShows()
    {
        using var app = new RunningApp(null, null, true, "-d", "-r", "false");
        RunningApp.WaitUntil(() => app.Out().Contains("Beta: showing http://localhost:3000/project") ? "ok" : null);
    }

    [Fact]
    public void SettingsEndpointsSaveAndAnnounceChanges()
    {
        using var app = new RunningApp();
        var hub = Path.Combine(RunningApp.Stubs, "unity-hub");
        Assert.True(app.Post("/settings/pii", new { piiState = true }).GetProperty("success").GetBoolean());
        app.Post("/settings/trackCommunityRepos", new { trackCommunityReposState = false });
        app.Post("/settings/showPreReleasePackages", new { showPreReleasePackages = true });
        app.Post("/settings/defaultProjectsFolder", new { defaultProjectPath = "/tmp/somewhere" });
        app.Post("/settings/projectBackupPath", new { projectBackupPath = "/tmp/backups" });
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
        app.WaitForMessage("settingsChanged", d => d.GetString()!.Contains("/tmp/backups"));
    }

    [Fact]
    public void CommandsBackUpAndClearSettingsAndCheckTheirInput()
    {
        using var app = new RunningApp();
        app.Post("/settings/pii", new { piiState = true });
        app.Post("/commands/backupSettings", new { });
        app.Post("/commands/backupSettings", new { });
        Assert.Contains("\"allowPii\": true", File.ReadAllText(Path.Combine(app.DataPath, "settings-old-2.json")));
        Assert.True(app.Post("/commands/clearSettings", new { }).GetProperty("success").GetBoolean());
        Assert.False(app.Get("/settings").GetProperty("data").GetProperty("allowPii").GetBoolean());
        Assert.Equal("Failed to open folder", app.Post("/commands/openFolder", new { path = "/no/folder" }).GetProperty("error").GetString());
        Assert.Equal("Unsupported scheme", app.Post("/commands/openUrl", new { url = "ftp://localhost/" }).GetProperty("error").GetString());
        Assert.Equal("Invalid url", app.Post("/commands/openUrl", new { url = "nothing" }).GetProperty("error").GetString());
        // No display here, so the picker reports an error instead of a path or a cancel.
        Assert.True(app.Post("/commands/openFolderPicker", new { startingPath = app.DataPath }).GetProperty("data").GetProperty("IsError").GetBoolean());
        app.Dispose(); // closeVCC
        Assert.Equal(0, app.Process.ExitCode);
    }

    [Fact]
    public void WindowSizeIsKeptAboveTheMinimumAndSaved()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"windowSizeData\":{\"width\":900,\"height\":700,\"x\":40,\"y\":30}}");
        using var app = new RunningApp(data);
        RunningApp.WaitUntil(() => app.Get("/settings").GetProperty("data").GetProperty("windowSizeData").ToString().Contains("\"width\":975") ? "ok" : null);
        var size = app.Get("/settings").GetProperty("data").GetProperty("windowSizeData");
        Assert.Equal((700, 40, 30), (size.GetProperty("height").GetInt32(), size.GetProperty("x").GetInt32(), size.GetProperty("y").GetInt32()));
    }

    [Fact]
    public void BrokenSettingsOpenTheSettingsErrorPage()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), "{broken");
        using var app = new RunningApp(data);
        RunningApp.WaitUntil(() => app.Out().Contains("/error/settingsError") ? "ok" : null);
        Assert.Equal("Settings file invalid", app.Get("/settings").GetProperty("error").GetString());
    }

    [Fact]
    public void ACrashShowsTheCrashPageWithTheLog()
    {
        var data = Directory.CreateTempSubdirectory("vcc-test-").FullName;
        // A file where the bundled template folder must go makes the start fail.
        Directory.CreateDirectory(Path.Combine(data, "OfficialTemplates"));
        File.WriteAllText(Path.Combine(data, "OfficialTemplates", "Blank"), "");
        using var app = new RunningApp(data, null, false);
        RunningApp.WaitUntil(() => app.Out().Contains("</html>") ? "ok" : null);
        Assert.Contains("The log is at: " + Path.Combine(data, "Logs", "vcc.log"), app.Out());
        Assert.Contains("crashed:", app.Out());
        app.Process.Kill();
    }

    [Fact]
    public void ASecondCopyForwardsItsDeepLinkToTheFirstAndExits()
    {
        using var app = new RunningApp();
        using var second = new RunningApp(app.DataPath, null, false, "vcc://vpm/addRepo?url=http%3A%2F%2Flocalhost%3A8000%2Findex.json&headers[]=X-Key:abc");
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
        var template = app.Get("/templates").GetProperty("data")[0].GetProperty("path").GetString();
        var path = Path.Combine(app.DataPath, "Projects", name);
        app.Post("/projects", new { templatePath = template, projectPath = path });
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
            app.Post("/settings/defaultProjectsFolder", new { defaultProjectPath = Path.Combine(data, "Projects") });
            var one = CreateProject(app, "One");
            CreateProject(app, "Two");
            Assert.True(File.Exists(Path.Combine(data, "Projects", "Two", "Packages", "vpm-manifest.json")));
            var taken = app.Post("/projects/validatePath", new { projectFolder = Path.Combine(data, "Projects"), projectName = "One" });
            Assert.Contains("already exists", taken.GetProperty("data").GetProperty("message").GetString());
            Assert.False(app.Post("/projects/validatePath", new { projectFolder = data, projectName = "" }).GetProperty("success").GetBoolean());
            Assert.True(app.Post("/projects/validatePath", new { projectFolder = data, projectName = "Three" }).GetProperty("success").GetBoolean());

            var copy = Path.Combine(data, "Elsewhere", "Copy");
            Directory.CreateDirectory(Path.Combine(copy, ".."));
            CopyFolder(Path.Combine(data, "Projects", "One"), copy);
            Assert.True(app.Post("/projects/existing", new { projectPath = copy }).GetProperty("success").GetBoolean());
            Assert.Equal("Project was already added", app.Post("/projects/existing", new { projectPath = copy }).GetProperty("error").GetString());
            Directory.CreateDirectory(Path.Combine(data, "Plain", "Folder"));
            Assert.Equal("Invalid project", app.Post("/projects/existing", new { projectPath = Path.Combine(data, "Plain") }).GetProperty("error").GetString());

            Assert.True(app.Post($"/projects/favorite?projectId={one}", new { }).GetProperty("data").GetProperty("Favorite").GetBoolean());
            var two = app.Get($"/projects/project?path={Path.Combine(data, "Projects", "Two")}").GetProperty("data").GetProperty("ProjectId").GetString();
            Assert.True(app.Delete("/projects", new { id = two }).GetProperty("success").GetBoolean());
        }

        using var restarted = new RunningApp(data);
        var projects = restarted.Get("/projects").GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(new[] { "One", "Copy" }, projects.Select(p => p.GetProperty("Name").GetString()));
        Assert.True(projects[0].GetProperty("Favorite").GetBoolean());
    }

    [Fact]
    public void BackupZipsTheProjectWithoutItsLibrary()
    {
        using var app = new RunningApp();
        var id = CreateProject(app, "Backed");
        Directory.CreateDirectory(Path.Combine(app.DataPath, "Projects", "Backed", "Library"));
        File.WriteAllText(Path.Combine(app.DataPath, "Projects", "Backed", "Library", "cache.bin"), "x");
        app.Post("/projects/backup", new { id });
        app.WaitForMessage("backupProject");
        var zip = Directory.GetFiles(Path.Combine(app.DataPath, "Project Backups"), "Backed*.zip").Single();
        var entries = ZipFile.OpenRead(zip).Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains(entries, e => e.EndsWith("ProjectSettings/ProjectVersion.txt"));
        Assert.DoesNotContain(entries, e => e.Contains("Library/"));
        Assert.Equal("Project not found", app.Post("/projects/backup", new { id = "0123456789abcdef01234567" }).GetProperty("error").GetString());
    }

    internal static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
    }
}
