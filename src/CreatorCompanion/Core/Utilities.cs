using System.Runtime.InteropServices;

namespace VRC.CreatorCompanion.Core;

public enum VirtualKeyStates
{
    VK_LBUTTON = 0x01,
    VK_RBUTTON = 0x02
}

public static class Utilities
{
    public static class OperatingSystem
    {
        public static bool IsWindows() => System.OperatingSystem.IsWindows();
        public static bool IsLinux() => System.OperatingSystem.IsLinux();
        public static bool IsMacOS() => System.OperatingSystem.IsMacOS();

        public static int GetMaxPathLength() => IsWindows() ? 260 : IsMacOS() ? 1024 : 4096;

        public static readonly char DirectorySeparator = Path.DirectorySeparatorChar;
        public static readonly string EOL = Environment.NewLine;
    }

    public class ProjectPathValidationResult
    {
        public bool isValid;
        public string? sanitizedPath;
        public string message = "";
    }

    public static ProjectPathValidationResult ValidateProjectPath(string folder, string name)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new ProjectPathValidationResult { message = "The project folder is empty" };
        if (string.IsNullOrWhiteSpace(name))
            return new ProjectPathValidationResult { message = "The project name is empty" };
        if (name.Trim().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return new ProjectPathValidationResult { message = "The project name holds characters that a folder name cannot have" };
        return ValidateProjectPath(Path.Combine(folder, name.Trim()));
    }

    /// <summary>
    /// A new project's folder must be a full path of allowed length that does not exist yet.
    /// </summary>
    public static ProjectPathValidationResult ValidateProjectPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path.Trim()))
            return new ProjectPathValidationResult { message = "The project path must be a full path" };
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (fullPath.Length > OperatingSystem.GetMaxPathLength())
            return new ProjectPathValidationResult { sanitizedPath = fullPath, message = "The project path is too long" };
        if (Directory.Exists(fullPath) || File.Exists(fullPath))
            return new ProjectPathValidationResult { sanitizedPath = fullPath, message = "Something already exists at " + fullPath };
        return new ProjectPathValidationResult { isValid = true, sanitizedPath = fullPath };
    }

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short User32GetAsyncKeyState(int vKey);

    /// <summary>
    /// Raises a window above the others. Only Windows offers a way to ask for that; elsewhere the
    /// window manager decides, and the call only reports that the window exists.
    /// </summary>
    public static bool BringToFront(IntPtr windowHandle)
    {
        if (!OperatingSystem.IsWindows()) return true;
        const int SW_RESTORE = 9;
        ShowWindow(windowHandle, SW_RESTORE);
        return SetForegroundWindow(windowHandle);
    }

    /// <summary>
    /// Pressed state of a key or mouse button; always 0 (released) where there is no Windows API.
    /// </summary>
    public static int GetAsyncKeyState(int key) => OperatingSystem.IsWindows() ? User32GetAsyncKeyState(key) : 0;
}
