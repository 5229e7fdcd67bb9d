// Stand-in for NativeFileDialogSharp (Dialog.FolderPicker, Dialog.FileOpen, DialogResult): the native
// dialog library is not available here, so each dialog is handed on to zenity's file selection.
using System.Diagnostics;

namespace NativeFileDialogSharp;

public class DialogResult
{
    public string Path { get; init; }
    public string ErrorMessage { get; init; }
    public bool IsOk => Path != null;
    public bool IsCancelled => Path == null && ErrorMessage == null;
    public bool IsError => ErrorMessage != null;
}

public static class Dialog
{
    public static DialogResult FolderPicker(string defaultPath = null) => Zenity(defaultPath, "--directory");

    /// <param name="filterList">Comma separated extensions, such as "png,jpg".</param>
    public static DialogResult FileOpen(string filterList = null, string defaultPath = null) =>
        Zenity(defaultPath, string.IsNullOrWhiteSpace(filterList)
            ? null
            : "--file-filter=" + string.Join(' ', filterList.Split(',').Select(e => "*." + e.Trim())));

    /// <summary>
    /// For FileOpen the filter list is split only on commas; the native library also reads
    /// semicolons as separators between filter groups, and here a semicolon stays inside one
    /// extension pattern.
    /// </summary>
    private static DialogResult Zenity(string defaultPath, string extraArgument)
    {
        var startInfo = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add("--file-selection");
        if (extraArgument != null) startInfo.ArgumentList.Add(extraArgument);
        if (!string.IsNullOrWhiteSpace(defaultPath))
            startInfo.ArgumentList.Add("--filename=" + System.IO.Path.TrimEndingDirectorySeparator(defaultPath) + "/");
        try
        {
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
            var error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode switch
            {
                0 => new DialogResult { Path = output },
                1 when !error.Contains("cannot open display") => new DialogResult(),
                _ => new DialogResult { ErrorMessage = error.Length > 0 ? error : "zenity exited with " + process.ExitCode }
            };
        }
        catch (Exception e)
        {
            return new DialogResult { ErrorMessage = e.Message };
        }
    }
}
