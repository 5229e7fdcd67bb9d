// Stand-in for the Serilog Sentry sink (WriteTo.Sentry), which no registry here serves. It takes the options
// the app sets and hands the events on to the Sentry package: breadcrumbs from MinimumBreadcrumbLevel,
// captured events from MinimumEventLevel.
using Sentry;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public class SentrySerilogOptions : SentryOptions
{
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
}

public static class SentrySinkExtensions
{
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        SentrySdk.Init(options);
        return sinkConfiguration.Sink(new SentrySink(options), options.MinimumBreadcrumbLevel);
    }

    private class SentrySink(SentrySerilogOptions options) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level < options.MinimumEventLevel)
            {
                SentrySdk.AddBreadcrumb(message, level: ToBreadcrumbLevel(logEvent.Level));
                return;
            }
            // With an exception, only the exception is captured and the rendered message is
            // dropped, whereas the library's sink sends both in one event.
            if (logEvent.Exception != null)
                SentrySdk.CaptureException(logEvent.Exception);
            else
                SentrySdk.CaptureMessage(message, logEvent.Level == LogEventLevel.Fatal ? SentryLevel.Fatal : SentryLevel.Error);
        }

        private static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Verbose or LogEventLevel.Debug => BreadcrumbLevel.Debug,
            LogEventLevel.Information => BreadcrumbLevel.Info,
            _ => BreadcrumbLevel.Warning
        };
    }
}
