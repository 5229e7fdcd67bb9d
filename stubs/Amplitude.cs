// Stand-in for the analytics service client VCCApp.Analytics.Amplitude: nothing is sent anywhere, each
// event is written to the app's log.
using VRC.PackageManagement;

namespace VCCApp.Analytics;

public class Amplitude
{
    public enum AnalyticsEventOptions
    {
        None
    }

    public static Amplitude Instance { get; private set; }

    private string _buildVersion;

    public static void Initialize(string apiKey)
    {
        Instance = new Amplitude();
    }

    public void SetBuildVersion(string version)
    {
        _buildVersion = version;
    }

    public static void Send(string eventName, Dictionary<string, object> properties, AnalyticsEventOptions options = AnalyticsEventOptions.None)
    {
        var details = properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
        VRCLibLogger.LogInfo($"Analytics event {eventName} (build {Instance?._buildVersion}){details}");
    }
}
