// Replacement for the maker's shared logging library (Sellevan.Logging): the types this driver
// uses, handing on to Serilog. A file sink at the given path, the processor console through
// CrestronConsole.PrintLine, and Seq only when the condition asks for it.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.SimplSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using LogEventLevel = Sellevan.Logging.Abstractions.LogEventLevel;
using Sellevan.Logging.Abstractions;
using SerilogLevel = Serilog.Events.LogEventLevel;

namespace Sellevan.Logging.Abstractions
{
    public enum LogEventLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal,
    }

    public enum SinkConditionType
    {
        CrestronConsole,
        File,
        SeqSink,
        Console,
        Elasticsearch,
    }

    public interface ILogAuthentication
    {
    }

    public interface ILog : IDisposable
    {
        LogEventLevel LogLevel { get; set; }
        ILog ForContext(string context);
        ILog ForContext(string context, string value);
        bool IsEnabledForLevel(LogEventLevel level);
        object GetUnderlyingLogger();
        void SetCondition(SinkConditionType condition, bool enabled);
        void Activity(string message);
        void Activity(string message, string context, params object[] args);
        void Event(LogEventLevel level, string message);
        void Event(LogEventLevel level, string message, params object[] args);
        void Exception(Exception exception, string message);
        void Exception(Exception exception, string message, params object[] args);
    }
}

namespace Sellevan.Logging
{
    public sealed class SerilogSeqParameters
    {
        public string ServerUrl { get; set; }
        public string ApiKey { get; set; }
    }

    public sealed class SinkCondition
    {
        public bool CrestronConsole { get; set; }
        public bool File { get; set; }
        public bool SeqSink { get; set; }
        public bool Console { get; set; }
        public bool Elasticsearch { get; set; }
    }

    public static class CrestronFileHelperClass
    {
        /// <summary>Where a product's log files go; {0} is the product id. Outside any source tree.</summary>
        public static readonly string BaseLogPathTemplate =
            Path.Combine(Path.GetTempPath(), "sellevan-logs", "{0}", "log-.txt");
    }

    public static class LogFactory
    {
        public static ILog GetLogger(string logPath, ILogAuthentication authentication, SerilogSeqParameters seq,
            List<ValueTuple<string, object>> enrichment, SinkCondition conditions)
        {
            var on = new Dictionary<SinkConditionType, bool>
            {
                [SinkConditionType.CrestronConsole] = conditions.CrestronConsole,
                [SinkConditionType.File] = conditions.File,
                [SinkConditionType.SeqSink] = conditions.SeqSink,
            };
            var level = new LoggingLevelSwitch();
            var config = new LoggerConfiguration().MinimumLevel.ControlledBy(level)
                .WriteTo.Conditional(e => on[SinkConditionType.CrestronConsole], w => w.Sink(new CrestronConsoleSink()))
                .WriteTo.Conditional(e => on[SinkConditionType.File], w => w.File(logPath, rollingInterval: RollingInterval.Day));
            if (conditions.SeqSink)
                config = config.WriteTo.Conditional(e => on[SinkConditionType.SeqSink], w => w.Seq(seq.ServerUrl, apiKey: seq.ApiKey));
            foreach (var item in enrichment)
                config = config.Enrich.WithProperty(item.Item1, item.Item2);
            return new SerilogLog(config.CreateLogger(), level, on);
        }
    }

    sealed class CrestronConsoleSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            CrestronConsole.PrintLine("[" + logEvent.Level + "] " + logEvent.RenderMessage()
                + (logEvent.Exception == null ? "" : " : " + logEvent.Exception));
        }
    }

    sealed class SerilogLog : ILog
    {
        readonly ILogger _logger;
        readonly LoggingLevelSwitch _level;
        readonly Dictionary<SinkConditionType, bool> _on;

        public SerilogLog(ILogger logger, LoggingLevelSwitch level, Dictionary<SinkConditionType, bool> on)
        {
            _logger = logger;
            _level = level;
            _on = on;
        }

        public LogEventLevel LogLevel
        {
            get { return (LogEventLevel)_level.MinimumLevel; }
            set { _level.MinimumLevel = (SerilogLevel)value; }
        }

        public ILog ForContext(string context) => ForContext("SourceContext", context);

        public ILog ForContext(string context, string value) => new SerilogLog(_logger.ForContext(context, value), _level, _on);

        public bool IsEnabledForLevel(LogEventLevel level) => _logger.IsEnabled((SerilogLevel)level);

        public object GetUnderlyingLogger() => _logger;

        public void SetCondition(SinkConditionType condition, bool enabled) => _on[condition] = enabled;

        public void Activity(string message) => _logger.Information(message);

        public void Activity(string message, string context, params object[] args) =>
            _logger.ForContext("Activity", context).Information(message, args);

        public void Event(LogEventLevel level, string message) => _logger.Write((SerilogLevel)level, message);

        public void Event(LogEventLevel level, string message, params object[] args) =>
            _logger.Write((SerilogLevel)level, message, args);

        public void Exception(Exception exception, string message) => _logger.Error(exception, message);

        public void Exception(Exception exception, string message, params object[] args) =>
            _logger.Error(exception, message, args);

        public void Dispose() => (_logger as IDisposable)?.Dispose();
    }
}
