/*
 * Builds one process-wide logger on first use and gives each driver instance a child logger with
 * its identity attached. Create guards the shared field with a lock that it waits for only a
 * bounded time. It runs Build on a thread-pool task with its own timeout, and falls back to
 * console-only logging if either wait expires. ForInstance always goes through Create, then adds
 * context properties. Build decides whether the Seq sink is enabled and wires the sinks, with
 * BuildEnrichment supplying the process-level properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using Sellevan.Chome.TwoNDoorStation.Licensing;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.TwoNDoorStation.Startup
{
    public static class DriverLog
    {
        private const string SeqServerUrl = "http://seq.logging.example:32774";

        /// <summary>
        /// Build enables Seq only if this key is non-empty, at least MinimumSeqApiKeyLength
        /// characters long and does not start with "REPLACE".
        /// </summary>
        private const string SharedSeqApiKey = "REPLACE_WITH_SEQ_API_KEY";

        /// <summary>
        /// A key under this length (or the REPLACE placeholder) means "no key":
        /// Seq is disabled, console and file logging are unaffected, and the
        /// Crestron console gets one diagnostic to say so.
        /// </summary>
        private const int MinimumSeqApiKeyLength = 16;

        /// <summary>
        /// Guards every read and write of _shared, so at most one thread builds the logger at a
        /// time.
        /// </summary>
        private static readonly object CreateLock = new object();
        private static ILog _shared;

        // Upper bound on building the logger.
        private const int BuildTimeoutMs = 10000;

        /// <summary>
        /// Bounded wait for another thread's in-flight build.
        /// </summary>
        private const int LockWaitMs = 15000;

        /// <summary>
        /// The shared logger used by everything this driver touches.
        /// Built once on first use.
        /// </summary>
        public static ILog Create(string productId, string driverVersion)
        {
            // LockWaitMs (15 s) is longer than BuildTimeoutMs (10 s), so a caller waiting behind
            // an in-flight build normally gets the lock after that build finishes or times out.
            // When the wait does expire, the caller gets a fresh console logger that is not
            // cached.
            if (!Monitor.TryEnter(CreateLock, LockWaitMs))
            {
                CrestronConsole.PrintLine("[2NDoorStation] Another instance is still building the logger after " + LockWaitMs + "ms; using console logging for this instance so the driver still loads.");
                return new CrestronConsoleLog();
            }

            try
            {
                // Only the first caller to get here builds. Later callers receive that same logger
                // whatever productId or driverVersion they pass, so the first caller's values are
                // the ones in the enrichment.
                if (_shared == null)
                {
                    // Construction is bounded - see BuildTimeoutMs.
                    ILog built;
                    Task<ILog> task;
                    try
                    {
                        task = Task.Run(() => Build(productId, driverVersion));
                        // On timeout the task is left running and is not cancelled; whatever it
                        // returns later is never used.
                        if (!task.Wait(BuildTimeoutMs))
                        {
                            throw new TimeoutException();
                        }

                        // Build catches its own exceptions, so the catch below mainly sees the
                        // TimeoutException. GetBaseException unwraps any AggregateException from
                        // Wait.
                        built = task.Result;
                    }
                    catch (Exception ex)
                    {
                        CrestronConsole.PrintLine("[2NDoorStation] Logger construction did not complete within " + BuildTimeoutMs + "ms (" + ex.GetBaseException().Message + "); falling back to console logging. Seq and file logs are UNAVAILABLE for this run.");
                        built = new CrestronConsoleLog();
                    }

                    // The console fallback is cached as well, so later calls do not retry the
                    // build.
                    _shared = built;
                }

                return _shared;
            }
            finally
            {
                Monitor.Exit(CreateLock);
            }
        }

        /// <summary>
        /// One contextual child logger per instance, derived from the shared one.
        /// </summary>
        public static ILog ForInstance(string productId, string driverVersion, string instanceId)
        {
            // The assignment happens only after the whole chain succeeds. If any step throws, log
            // stays the shared logger with none of these properties.
            ILog log = Create(productId, driverVersion);
            try
            {
                // Platform is a constant.
                log = log.ForContext("SKU", productId)
                         .ForContext("Driver Version", driverVersion)
                         .ForContext("InstanceId", instanceId)
                         .ForContext("Platform", "CrestronHome")
                         .ForContext("Processor Type", InitialParametersClass.ControllerPromptName)
                         .ForContext("Firmware", InitialParametersClass.FirmwareVersion)
                         .ForContext("Mac Address",
                                     CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS,
                                                                                 0));
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[2NDoorStation] Could not stamp the log identity: " + ex.GetBaseException().Message);
            }

            return log;
        }

        private static ILog Build(string productId, string driverVersion)
        {
            try
            {
                string logPath = string.Format(CrestronFileHelperClass.BaseLogPathTemplate, productId);
                // Example: a 15-character key is disabled. A 20-character key that does not start
                // with "REPLACE" is enabled.
                bool seqEnabled = !string.IsNullOrEmpty(SharedSeqApiKey)
                    && SharedSeqApiKey.Length >= MinimumSeqApiKeyLength
                    && !SharedSeqApiKey.StartsWith("REPLACE");
                if (!seqEnabled)
                {
                    CrestronConsole.PrintLine("[2NDoorStation] Seq is DISABLED - the shared API key is missing or under "
                        + MinimumSeqApiKeyLength + " characters. Console and file logging are unaffected.");
                }

                // The Seq parameters are passed even when seqEnabled is false; the SinkCondition
                // alone switches that sink off.
                var log = LogFactory.GetLogger(logPath,
                    (ILogAuthentication)null,
                    new SerilogSeqParameters { ServerUrl = SeqServerUrl, ApiKey = SharedSeqApiKey },
                    BuildEnrichment(productId, driverVersion),
                    new SinkCondition
                    {
                        CrestronConsole = true,
                        File = true,
                        SeqSink = seqEnabled,
                        Console = false,
                        Elasticsearch = false,
                    });

                // Debug is the lowest level set here, so debug events reach every enabled sink.
                log.LogLevel = LogEventLevel.Debug;
                log.Event(LogEventLevel.Debug, "Logger started (console + file" + (seqEnabled ? " + Seq" : "") + "). Logs at " + logPath);
                return log;
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[2NDoorStation] Full logging unavailable, falling back to console: " + ex.GetBaseException().Message);
                return new CrestronConsoleLog();
            }
        }

        private static List<ValueTuple<string, object>> BuildEnrichment(string productId, string driverVersion)
        {
            // These three entries are always present, because they need no platform calls.
            var enrichment = new List<ValueTuple<string, object>>
            {
                new ValueTuple<string, object>("SKU", productId),
                new ValueTuple<string, object>("Driver Version", driverVersion),
                new ValueTuple<string, object>("Platform", "CrestronHome"),
            };

            // The processor properties are added one at a time. If a later read throws, the
            // entries already added are kept.
            try
            {
                enrichment.Add(new ValueTuple<string, object>("Processor Type", InitialParametersClass.ControllerPromptName));
                enrichment.Add(new ValueTuple<string, object>("Firmware", InitialParametersClass.FirmwareVersion));
                enrichment.Add(new ValueTuple<string, object>("Mac Address", CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0)));
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[2NDoorStation] Could not read the processor identity for the log context: " + ex.GetBaseException().Message);
            }

            return enrichment;
        }
    }
}
