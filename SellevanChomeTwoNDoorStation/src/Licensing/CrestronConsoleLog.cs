/*
 * Implements ILog by printing prefixed lines to the Crestron console. Event is filtered by
 * LogLevel, which defaults to Debug, while Exception always prints. Activity, SetCondition and
 * Dispose do nothing, and ForContext returns this same instance, so any context is dropped.
 * Messages that come with arguments go through SafeFormat before printing.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.TwoNDoorStation.Licensing
{
    /// <summary>
    /// Adapter that routes the shared <see cref="ILog"/> surface to
    /// <see cref="CrestronConsole.PrintLine"/>, so its output is visible on the processor's console.
    /// </summary>
    public class CrestronConsoleLog : ILog
    {
        private const string Prefix = "[2NDoorStation] ";
        /// <summary>
        /// Matches one brace pair holding at least one non-brace character, such as "{IpAddress}"
        /// or "{0}"; "{}" is not matched.
        /// </summary>
        private static readonly Regex TemplateToken = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        public LogEventLevel LogLevel { get; set; } = LogEventLevel.Debug;

        public ILog ForContext(string context)
        {
            return this;
        }

        public ILog ForContext(string context, string value)
        {
            return this;
        }

        public bool IsEnabledForLevel(LogEventLevel level)
        {
            // Levels ordered below LogLevel in the enum are dropped.
            return level >= LogLevel;
        }

        public object GetUnderlyingLogger()
        {
            return null;
        }

        public void SetCondition(SinkConditionType condition, bool enabled)
        {
        }

        public void Activity(string message)
        {
        }

        public void Activity(string message, string context, params object[] args)
        {
        }

        public void Event(LogEventLevel level, string message)
        {
            if (!IsEnabledForLevel(level))
            {
                return;
            }

            CrestronConsole.PrintLine(Prefix + message);
        }

        public void Event(LogEventLevel level, string message, params object[] args)
        {
            Event(level, SafeFormat(message, args));
        }

        public void Exception(Exception exception, string message)
        {
            // There is no level check here, and the exception's ToString adds its type, message
            // and stack trace after the separator.
            CrestronConsole.PrintLine(Prefix + message + " : " + exception);
        }

        public void Exception(Exception exception, string message, params object[] args)
        {
            Exception(exception, SafeFormat(message, args));
        }

        public void Dispose()
        {
        }

        private static string SafeFormat(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            // Named placeholders such as "{IpAddress}" are filled in order; string.Format would throw
            // on them. Without any placeholder the arguments are appended instead.
            int index = 0;
            // Tokens are filled left to right from args regardless of their names. For example,
            // ("Switch {N} set {State}", 2, true) gives "Switch 2 set True". Tokens past the last
            // argument stay as written, surplus arguments are dropped, and a null argument prints
            // "(null)".
            string result = TemplateToken.Replace(message,
                m => index < args.Length ? (args[index++]?.ToString() ?? "(null)") : m.Value);

            // An index of 0 means no token matched, so ("Ready", 3) becomes "Ready [3]".
            if (index == 0)
            {
                string inCallOrder = string.Join(", ", Array.ConvertAll(args, a => a?.ToString() ?? "(null)"));
                return message + " [" + inCallOrder + "]";
            }

            return result;
        }
    }
}
