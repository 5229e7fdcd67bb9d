using System.Diagnostics;
using VRC.PackageManagement;

namespace VRC.CreatorCompanion.Core;

public static class UnityEditorControl
{
    /// <summary>
    /// Starts the editor at editorPath on the project; false when there is no such editor or it did not start.
    /// </summary>
    public static bool OpenProject(string projectPath, out Process process, string editorPath)
    {
        process = null!;
        if (string.IsNullOrWhiteSpace(editorPath) || !File.Exists(editorPath))
        {
            VRCLibLogger.LogError("No Unity editor found at " + editorPath);
            return false;
        }

        process = new Process { StartInfo = new ProcessStartInfo(editorPath) { UseShellExecute = false } };
        process.StartInfo.ArgumentList.Add("-projectPath");
        process.StartInfo.ArgumentList.Add(projectPath);
        if (!process.Start()) return false;
        VRCLibLogger.LogInfo($"Opened {projectPath} with {editorPath}");
        return true;
    }
}
