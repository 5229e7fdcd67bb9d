using Serilog;
using VRC.CreatorCompanion.Core;

namespace VRC.PackageManagement;

/// <summary>
/// The log every part of the app writes to; the app replaces the logger once its sinks are ready.
/// </summary>
public static class VRCLibLogger
{
    public static readonly string LogPath = System.IO.Path.Combine(VCC.DataPath, "Logs", "vcc.log");

    public static ILogger Log { get; private set; } = new LoggerConfiguration().CreateLogger();

    public static void SetLoggerDirectly(ILogger logger)
    {
        var previous = Log;
        Log = logger;
        (previous as IDisposable)?.Dispose();
    }

    public static void LogVerbose(string message) => Log.Verbose(message);
    public static void LogDebug(string message) => Log.Debug(message);
    public static void LogInfo(string message) => Log.Information(message);
    public static void LogWarning(string message) => Log.Warning(message);
    public static void LogError(string message) => Log.Error(message);
}
