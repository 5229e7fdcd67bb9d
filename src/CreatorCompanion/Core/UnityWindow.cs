/*
 * Finds the running process that has a given project folder open and wraps it so the caller can
 * raise that process's main window. The match comes from the process's /proc command line or, on
 * Windows, from its window title. Where there is no /proc entry and the system is not Windows,
 * nothing matches and the lookup gives null.
 */
using System.Diagnostics;

namespace VRC.CreatorCompanion.Core;

/// <summary>
/// The window of a running Unity editor that has a given project open.
/// </summary>
public class UnityWindow
{
    readonly Process process;

    UnityWindow(Process process)
    {
        this.process = process;
    }

    public static UnityWindow? GetUnityWindowFromPath(string projectPath)
    {
        // Both sides go through GetFullPath so relative or dotted spellings of the same folder
        // compare equal. The later == is an exact, case-sensitive string compare.
        var full = Path.GetFullPath(projectPath);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var cmdline = $"/proc/{process.Id}/cmdline";
                // The cmdline file holds NUL-separated arguments, so
                // "unity\0-projectPath\0/home/u/P\0" splits into ["unity", "-projectPath",
                // "/home/u/P", ""].
                var args = File.Exists(cmdline) ? File.ReadAllText(cmdline).Split('\0') : Array.Empty<string>();
                var index = Array.IndexOf(args, "-projectPath");
                if (index >= 0 && index + 1 < args.Length && Path.GetFullPath(args[index + 1]) == full)
                    return new UnityWindow(process);
                // This is a substring test, so any window title that contains the full path
                // matches.
                if (OperatingSystem.IsWindows() && process.MainWindowTitle.Contains(full))
                    return new UnityWindow(process);
            }
            catch (Exception)
            {
                // the process ended or cannot be read
            }
        }

        return null;
    }

    public bool BringToFront()
    {
        // HasExited is checked first, so no window handle is read from a process that has already
        // ended.
        return !process.HasExited && Utilities.BringToFront(process.MainWindowHandle);
    }
}
