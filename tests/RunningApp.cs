/*
 * Starts the app as a separate dotnet process with its own data folder and environment, and lets
 * tests drive it over HTTP and a WebSocket. The constructor uses WaitUntil to poll until the log
 * names the API port, the captured output shows the window marker, and a WebSocket connects; it
 * then starts ReceiveLoop, which parses each text message into Messages for WaitForMessage to
 * search. Get, Post and Delete block on the call and parse the JSON body. Dispose asks the app to
 * close through its API, then kills it if it is still running. The assembly attribute makes tests
 * run one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VCCApp.Tests;

/// <summary>
/// The app started from its build output with its own data folder, the way a user starts it, with an HTTP
/// client that sends the Origin header and a WebSocket that records every message.
/// </summary>
public sealed class RunningApp : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Declared after Root because static fields initialise in text order and this one reads Root.
    /// </summary>
    public static readonly string Stubs = Path.Combine(Root, "stubs");

    public readonly string DataPath;
    public readonly string EditorsPath;
    public readonly Process Process;
    public readonly StringBuilder Output = new();
    /// <summary>
    /// Messages are never removed, so every message received since connecting stays searchable.
    /// </summary>
    public readonly ConcurrentQueue<JsonElement> Messages = new();
    public int ApiPort { get; private set; }
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private ClientWebSocket _socket;

    public RunningApp(string dataPath = null, Dictionary<string, string> environment = null, bool waitForApi = true, params string[] args)
    {
        DataPath = dataPath ?? Directory.CreateTempSubdirectory("vcc-test-").FullName;
        EditorsPath = Path.Combine(DataPath, "HubEditors");
        // Takes the configuration folder from the test's own output path: from
        // ".../tests/bin/Debug/net10.0/", trimming and GetDirectoryName give
        // ".../tests/bin/Debug", so this picks "src/bin/Debug/net10.0/VCCApp.dll".
        var appDll = Path.Combine(Root, "src", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net10.0", "VCCApp.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(appDll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["VCC_DATA_PATH"] = DataPath;
        start.Environment["UNITY_HUB_EDITORS"] = EditorsPath;
        start.Environment["VCC_UPDATE_FEED"] = "http://localhost:1/latest.json";
        // The caller's environment is applied after this line, so it can override these variables
        // or set DISPLAY back.
        start.Environment.Remove("DISPLAY");
        foreach (var pair in environment ?? new()) start.Environment[pair.Key] = pair.Value;
        Process = Process.Start(start)!;
        // Output only starts being read at BeginOutputReadLine, so handlers attached here miss
        // nothing; the lock is needed because both streams raise events on their own threads.
        Process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        _http.DefaultRequestHeaders.Add("Origin", "http://localhost");
        // Without waiting, ApiPort stays 0 and there is no socket, so only Out, Log and Dispose
        // are usable.
        if (!waitForApi) return;
        // Rereads the whole log on every poll; a line ending "on port 5477" yields "5477".
        var port = WaitUntil(() => Regex.Match(Log(), @"Advertising VCC Api as \S+ on port (\d+)") is { Success: true } m ? m.Groups[1].Value : null);
        ApiPort = int.Parse(port);
        WaitUntil(() => Out().Contains("[window stand-in]") ? "ok" : null);
        WaitUntil(() =>
        {
            // A socket whose connect failed cannot be reused, so each attempt takes a new one.
            _socket = new ClientWebSocket();
            _socket.Options.SetRequestHeader("Origin", "http://localhost");
            // A failed Wait throws an AggregateException, which is logged to Output before the
            // next attempt.
            try { _socket.ConnectAsync(new Uri($"ws://localhost:{ApiPort}/"), default).Wait(); return "ok"; }
            catch (Exception e) { lock (Output) Output.AppendLine("ws: " + e); return null; }
        });
        _ = Task.Run(ReceiveLoop);
    }

    public string Log()
    {
        var file = Path.Combine(DataPath, "Logs", "vcc.log");
        if (!File.Exists(file)) return "";
        // FileShare.ReadWrite lets the log be read while the app still has it open for writing; a
        // missing file gives "" so polling simply continues.
        using var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public string Out() { lock (Output) return Output.ToString(); }

    public Uri Api(string path) => new($"http://localhost:{ApiPort}/api{path}");

    public JsonElement Get(string path) => Read(_http.GetAsync(Api(path)).Result);
    public JsonElement Post(string path, object body) => Read(_http.PostAsJsonAsync(Api(path), body).Result);
    public JsonElement Delete(string path, object body) =>
        Read(_http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, Api(path)) { Content = JsonContent.Create(body) }).Result);

    /// <summary>
    /// The status code is not checked, so an error response with a JSON body is returned like a
    /// success, and a non-JSON body throws.
    /// </summary>
    private static JsonElement Read(HttpResponseMessage response) =>
        JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;

    public void Send(string text) => _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default).Wait();

    /// <summary>The first recorded WebSocket message of this type that matches, waiting for it.</summary>
    public JsonElement WaitForMessage(string type, Func<JsonElement, bool> match = null, int seconds = 30)
    {
        JsonElement found = default;
        // The assignment inside the predicate stores the match; a parsed element's ValueKind is
        // never 0, so it never rejects one. Any stops at the first match, so earlier messages win,
        // including ones received before this call, and repeated calls return the same message.
        WaitUntil(() => Messages.Any(m => m.GetProperty("messageType").GetString() == type && (match == null || match(m.GetProperty("data"))) && (found = m).ValueKind != 0) ? "ok" : null, seconds);
        return found.GetProperty("data");
    }

    /// <summary>
    /// A null result means not yet; check runs once more after the deadline passes before giving
    /// up, and any exception it throws ends the wait at once.
    /// </summary>
    public static string WaitUntil(Func<string> check, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            var result = check();
            if (result != null) return result;
            if (DateTime.Now > deadline) throw new TimeoutException("Gave up waiting");
            Thread.Sleep(100);
        }
    }

    private async Task ReceiveLoop()
    {
        // Messages larger than 1 MiB arrive over several receives and are joined before parsing.
        var buffer = new byte[1 << 20];
        while (_socket.State == WebSocketState.Open)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            try
            {
                do
                {
                    result = await _socket.ReceiveAsync(buffer, default);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
            }
            catch { return; }
            if (result.MessageType == WebSocketMessageType.Text) Messages.Enqueue(JsonDocument.Parse(text.ToString()).RootElement);
        }
    }

    /// <summary>Starts a stand-in script from stubs/ with the given environment.</summary>
    public static Process StartStub(string name, Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Stubs, name)) { RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Unlike the constructor, environment must not be null here, and the redirected stdout is
        // left for the caller to read.
        foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        return Process.Start(start)!;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            // Each of the close request and the exit wait gets 5 seconds; after that the whole
            // process tree is killed.
            try { _http.PostAsJsonAsync(Api("/commands/closeVCC"), new { }).Wait(5000); } catch { }
            if (!Process.WaitForExit(5000)) Process.Kill(true);
        }
        _socket?.Dispose();
    }

    private static string FindRoot()
    {
        // Walks up from the test output folder until it finds src/VCCApp.csproj; past the
        // filesystem root GetDirectoryName returns null and Path.Combine throws.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "VCCApp.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
