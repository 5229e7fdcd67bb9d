using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiteDB;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace VCCApp.Extensions;

public static class Helpers
{
    /// <summary>
    /// Returns an action that runs <paramref name="action"/> once no call has come for
    /// <paramref name="milliseconds"/>.
    /// </summary>
    public static Action Debounce(Action action, int milliseconds)
    {
        Timer? timer = null;
        var gate = new object();
        return () =>
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = new Timer(_ => action(), null, milliseconds, Timeout.Infinite);
            }
        };
    }

    private static readonly HashSet<int> HandedOutPorts = new();

    /// <summary>
    /// The given port when nothing listens on it and it was not handed out before, else the next free one above it.
    /// </summary>
    public static int GetAvailableTcpPort(this int port)
    {
        var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
        lock (HandedOutPorts)
        {
            while (used.Contains(port) || HandedOutPorts.Contains(port)) port++;
            HandedOutPorts.Add(port);
        }
        return port;
    }

    public static TKey? FindFirstKeyByValue<TKey, TValue>(this IDictionary<TKey, TValue>? dictionary, TValue value)
    {
        if (dictionary == null) return default;
        foreach (var pair in dictionary)
            if (EqualityComparer<TValue>.Default.Equals(pair.Value, value))
                return pair.Key;
        return default;
    }

    /// <summary>
    /// A sink that hands each rendered event and its level to <paramref name="onLog"/>.
    /// </summary>
    public static LoggerConfiguration LogListener(this LoggerSinkConfiguration sinkConfiguration, Action<string, LogEventLevel> onLog, IFormatProvider? formatProvider)
    {
        return sinkConfiguration.Sink(new LogListenerSink(onLog, formatProvider));
    }

    private class LogListenerSink(Action<string, LogEventLevel> onLog, IFormatProvider? formatProvider) : ILogEventSink
    {
        private readonly MessageTemplateTextFormatter _formatter = new("[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", formatProvider);

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);
            onLog(writer.ToString(), logEvent.Level);
        }
    }
}

/// <summary>
/// Writes LiteDB ids as their hex string, and reads them back from it.
/// </summary>
public class ObjectIdConverter : JsonConverter<ObjectId>
{
    public override ObjectId? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : new ObjectId(value);
    }

    public override void Write(Utf8JsonWriter writer, ObjectId value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
