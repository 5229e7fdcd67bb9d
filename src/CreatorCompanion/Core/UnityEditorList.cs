using System.Diagnostics;
using System.Text.RegularExpressions;
using VRC.CreatorCompanion.Core.Models;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core;

/// <summary>
/// The Unity editors the app can open projects with: those Unity Hub lists, and those the user adds.
/// </summary>
public static class UnityEditorList
{
    public const string RecommendedUnityVersion = "2022.3.22f1";

    public static readonly List<string> SupportedUnityVersions = new() { "2019.4.31f1", RecommendedUnityVersion };

    static readonly Regex VersionPattern = new(@"^\d+\.\d+\.\d+[abfp]\d+");

    public static bool HubIsInstalled()
    {
        var hubPath = Settings.Load()?.pathToUnityHub;
        return !string.IsNullOrWhiteSpace(hubPath) && File.Exists(hubPath);
    }

    /// <summary>
    /// Asks Unity Hub for its installed editors and stores them; hub editors that are gone are dropped.
    /// </summary>
    public static void RefreshEditorList()
    {
        var collection = VCCDatabase.Instance.UnityVersionCollection;
        foreach (var gone in collection.Find(v => v.LoadedFromHub).Where(v => !File.Exists(v.Path)).ToList())
            collection.Delete(gone.Id);
        if (!HubIsInstalled()) return;

        var output = RunForOutput(Settings.Load().pathToUnityHub, "-- --headless editors --installed", 30000);
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Split(", installed at", 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !VersionPattern.IsMatch(parts[0]) || !File.Exists(parts[1])) continue;
            var (version, path) = (VersionPattern.Match(parts[0]).Value, parts[1]);
            if (!collection.Exists(v => v.Path == path))
                collection.Insert(new UnityVersion(path, version, true));
        }
    }

    /// <summary>
    /// Finds a known editor of a supported version.
    /// </summary>
    public static bool TryFindValidUnityEditor(out UnityVersion editor)
    {
        editor = VCCDatabase.Instance.UnityVersionCollection.FindAll()
            .FirstOrDefault(v => SupportedUnityVersions.Contains(v.Version) && File.Exists(v.Path));
        return editor != null;
    }

    /// <summary>
    /// Reads the version an editor executable reports of itself.
    /// </summary>
    public static bool TryGetVersionFromPath(string path, out string version)
    {
        version = "";
        try
        {
            var match = VersionPattern.Match(RunForOutput(path, "-version", 5000).Trim());
            version = match.Value;
            return match.Success;
        }
        catch (Exception e)
        {
            VRCLibLogger.LogError($"Could not read the version of {path}: {e.Message}");
            return false;
        }
    }

    static string RunForOutput(string fileName, string arguments, int timeoutMs)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMs)) process.Kill(true);
        return output.Wait(timeoutMs) ? output.Result : "";
    }
}
