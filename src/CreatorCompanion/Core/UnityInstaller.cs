using System.Diagnostics;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core;

/// <summary>
/// Installs Unity editors (with Android Build Support) through the Unity Hub command line.
/// </summary>
public static class UnityInstaller
{
    static Process? installerProcess;

    /// <summary>
    /// Runs the install, handing each line the Hub prints to dataReceived; true when the editor is known afterwards.
    /// </summary>
    public static async Task<bool> InstallUnity(string version, DataReceivedEventHandler dataReceived)
    {
        if (!UnityEditorList.HubIsInstalled())
        {
            VRCLibLogger.LogError("Unity Hub was not found, set its path in the settings");
            return false;
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Settings.Load().pathToUnityHub,
                $"-- --headless install --version {version} --module android")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            }
        };
        DataReceivedEventHandler forward = (sender, args) =>
        {
            if (args.Data == null) return;
            VRCLibLogger.LogInfo(args.Data);
            dataReceived(sender, args);
        };
        process.OutputDataReceived += forward;
        process.ErrorDataReceived += forward;
        installerProcess = process;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        installerProcess = null;

        UnityEditorList.RefreshEditorList();
        return VCCDatabase.Instance.UnityVersionCollection.Exists(v => v.Version == version);
    }

    public static void KillInstallerProcess()
    {
        try
        {
            installerProcess?.Kill(true);
        }
        catch (InvalidOperationException)
        {
            // the install had already ended
        }
    }
}
