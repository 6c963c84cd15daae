/*
 * Unit tests of the rules behind the commissioning jobs, run without a device or a driver.
 * Troubleshooting is tested by changing fields of a healthy ProbeResults and reading the statuses
 * that DoorStationTroubleshootEvaluator builds from it. The other tests cover switch predictions,
 * device-to-Crestron event ids, the console log's message formatting, and the size and order of
 * the event log buffer.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using Sellevan.Chome.TwoNDoorStation.Commissioning;
using Sellevan.Chome.TwoNDoorStation.Licensing;
using Sellevan.Logging.Abstractions;
using Sellevan.TwoNDoorStation.Engine.Troubleshooting;
using Sellevan.TwoNDoorStation.Engine.WhatIf;

namespace TwoNDoorStation.Tests
{
    /// <summary>The rules the jobs rest on: the evaluator, the switch what-if, the event map, the log parts.</summary>
    [TestFixture]
    public class RulesTests
    {
        /// <summary>
        /// Every check passes for this probe, as the first assertion of
        /// EvaluatorSwitchesInputsAndSip shows, so each test starts from it and changes only the
        /// fields under test.
        /// </summary>
        static ProbeResults Healthy() => new ProbeResults
        {
            DeviceAddress = "door", NetworkReachable = true, ApiResponded = true, CredentialsAccepted = true,
            SystemAvailable = true, SwitchAvailable = true, EventLogAvailable = true, AutomationLicensed = true,
            EnabledSwitchCount = 1, ConfiguredSwitches = new[] { new SwitchSetupInfo(1, true, "monostable", 5, null) },
            InputCount = 2, SipRegistered = true,
        };

        static CheckStatus[] Statuses(ProbeResults probe) =>
            DoorStationTroubleshootEvaluator.Build(probe).Checks.Select(c => c.Status).ToArray();

        [Test]
        public void EvaluatorStopsAtTheFirstFailureInOrder()
        {
            var probe = Healthy();
            probe.ApiResponded = false;
            probe.CredentialsAccepted = false;
            var report = DoorStationTroubleshootEvaluator.Build(probe);
            // Checks come out in CheckId declaration order, seven of them.
            Assert.That(report.Checks.Select(c => c.Id), Is.EqualTo(Enum.GetValues(typeof(CheckId))));
            // Both the API and the credentials are down, yet only the API check fails. The first
            // failure skips every later check, and FailureCount of 1 shows that skips are not
            // counted.
            Assert.That(report.Checks.Select(c => c.Status), Is.EqualTo(new[]
                { CheckStatus.Pass, CheckStatus.Fail, CheckStatus.Skip, CheckStatus.Skip, CheckStatus.Skip, CheckStatus.Skip, CheckStatus.Skip }));
            Assert.That(report.FailureCount, Is.EqualTo(1));
            Assert.That(report.ReportText, Does.Contain("[SKIP  ] API credentials — Skipped — needs the HTTP API to answer."));
        }

        [Test]
        public void EvaluatorServicesAndLicence()
        {
            var missing = Healthy();
            missing.SystemAvailable = false;
            missing.EventLogAvailable = false;
            missing.AutomationLicensed = false;
            // Index 3 is the services check. With two services and the licence all missing it
            // fails and names the services, instead of showing only the licence warning.
            var services = DoorStationTroubleshootEvaluator.Build(missing).Checks[3];
            Assert.That(services.Status, Is.EqualTo(CheckStatus.Fail), "a missing grant is not hidden by the licence warning");
            Assert.That(services.Detail, Does.Contain("System, Event log"));
            // Index 5 depends on the event log, so it fails along with it.
            Assert.That(Statuses(missing)[5], Is.EqualTo(CheckStatus.Fail), "inputs fail without the event log, not skip");

            var unlicensed = Healthy();
            unlicensed.AutomationLicensed = false;
            var report = DoorStationTroubleshootEvaluator.Build(unlicensed);
            // A missing automation licence on its own is only a warning, and warnings leave
            // AllClear true.
            Assert.That(report.Checks[3].Status, Is.EqualTo(CheckStatus.Warn));
            Assert.That(report.AllClear, Is.True);
        }

        [Test]
        public void EvaluatorSwitchesInputsAndSip()
        {
            Assert.That(Statuses(Healthy()), Is.All.EqualTo(CheckStatus.Pass));

            var probe = Healthy();
            probe.EnabledSwitchCount = 0;
            probe.InputCount = 0;
            probe.SipRegistered = false;
            var report = DoorStationTroubleshootEvaluator.Build(probe);
            // In the last three checks, no enabled switch fails, while no inputs and an
            // unregistered SIP account only warn; FailureCount is therefore 1.
            Assert.That(report.Checks.Skip(4).Select(c => c.Status), Is.EqualTo(new[] { CheckStatus.Fail, CheckStatus.Warn, CheckStatus.Warn }));
            Assert.That(report.FailureCount, Is.EqualTo(1));
        }

        [TestCase(true, SwitchMode.Monostable, true, "Momentary pulse")]
        [TestCase(true, SwitchMode.Bistable, true, "Latching")]
        [TestCase(true, SwitchMode.Unknown, true, "could not be read")]
        [TestCase(false, SwitchMode.Monostable, false, "is disabled")]
        public void SwitchSimulatorPredicts(bool enabled, SwitchMode mode, bool actuates, string behaviour)
        {
            // Every case uses switch 2. An unknown mode still actuates and only a disabled switch
            // does not, while the command and event names follow from the switch number whatever
            // the setup.
            var prediction = SwitchSimulator.Predict(new SwitchConfig(2, enabled, mode, 3));
            Assert.That(prediction.WillActuate, Is.EqualTo(actuates));
            Assert.That(prediction.Behaviour, Does.Contain(behaviour));
            Assert.That(new[] { prediction.OnCommandUi, prediction.OffCommandProgramming, prediction.DeactivatedEvent },
                Is.EqualTo(new[] { "S2Open", "switch2Off", "switch2Deactivated" }));
        }

        [Test]
        public void EventMapIdsAndNoEvent()
        {
            Assert.That(EventMap.ToCrestronEvent(DeviceEventType.InputOpened, 3), Is.EqualTo("input3Opened"));
            // Output numbers are shifted down by one, so device output 2 becomes output1Activated,
            // whereas input 3 keeps its number.
            Assert.That(EventMap.ToCrestronEvent(DeviceEventType.OutputActivated, 2), Is.EqualTo("output1Activated"));
            // For the value 99 the map gives no event id and Fires is false.
            var none = EventMap.Map((DeviceEventType)99, 1);
            Assert.That(none.CrestronEventId, Is.Null);
            Assert.That(none.Fires, Is.False);
        }

        [Test]
        public void ConsoleLogFillsPlaceholdersInOrder()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Output is captured from Console.Out, and the finally block restores the original
            // writer so that a failure here does not swallow later test output.
            Console.SetOut(output);
            try
            {
                var log = new CrestronConsoleLog();
                log.Event(LogEventLevel.Information, "{Address} answered {Code}", "door", 200);
                log.Event(LogEventLevel.Information, "no placeholder", "a", null);
                log.Event(LogEventLevel.Information, "{One} {Two}", "only");
            }
            finally
            {
                Console.SetOut(console);
            }
            // Lines are split on \n and trimmed so a trailing \r is dropped, and Take(3) ignores
            // the empty piece after the final newline. The expected lines show that arguments fill
            // placeholders by position, that extra arguments with no placeholder are appended in
            // brackets with null shown as (null), and that a placeholder with no argument is left
            // as written.
            Assert.That(output.ToString().Split('\n').Select(l => l.TrimEnd()).Take(3), Is.EqualTo(new[]
            {
                "[2NDoorStation] door answered 200",
                "[2NDoorStation] no placeholder [a, (null)]",
                "[2NDoorStation] only {Two}",
            }));
        }

        [Test]
        public void EventLogBufferKeepsTheNewestFiftyNewestFirst()
        {
            var buffer = new EventLogBuffer();
            // Sixty entries go into a buffer that keeps fifty, so e1 to e10 drop out and the
            // snapshot runs from e60 down to e11.
            for (int i = 1; i <= 60; i++) buffer.Add(new EventLogEntry { Event = "e" + i });
            var entries = buffer.Snapshot();
            Assert.That(entries, Has.Count.EqualTo(50));
            Assert.That(entries.First().Event, Is.EqualTo("e60"));
            Assert.That(entries.Last().Event, Is.EqualTo("e11"));
        }
    }
}
