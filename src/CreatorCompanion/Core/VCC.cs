namespace VRC.CreatorCompanion.Core;

public static class VCC
{
    /// <summary>
    /// Release builds are named without the beta suffix; -r/--release sets it at launch.
    /// </summary>
    public static bool IsReleaseVersion = true;

    public static string AppProductName => IsReleaseVersion ? "Creator Companion" : "Creator Companion Beta";

    /// <summary>
    /// Folder of settings, database, logs, templates and repository listings. The VCC_DATA_PATH
    /// environment variable moves it.
    /// </summary>
    public static readonly string DataPath = Environment.GetEnvironmentVariable("VCC_DATA_PATH") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CreatorCompanion");
}
