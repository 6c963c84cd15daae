using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using Sellevan.TwoNDoorStation.Engine.Troubleshooting;
using TwoNStandIn;

namespace TwoNDoorStation.Tests
{
    /// <summary>The driver as the host and the commissioning page use it, against the stand-in 2N.</summary>
    [TestFixture]
    public class DriverTests
    {
        /// <summary>
        /// Started once before the first test and stopped once after the last; every test that does
        /// not build its own station talks to this one.
        /// </summary>
        StandInDoorStation _station;
        /// <summary>
        /// Assigned by each test and disposed by StopDriver after it, so only the driver left here
        /// at the end of a test is disposed for it.
        /// </summary>
        RunningDriver _driver;

        [OneTimeSetUp]
        public void StartDoorStation() => _station = Harness.StartDoorStation();

        [OneTimeTearDown]
        public void StopDoorStation() => _station.StopAsync().Wait();

        [TearDown]
        public void StopDriver() => _driver?.Dispose();

        /// <summary>
        /// Points a new driver at the shared station and blocks until its connectionStatus property
        /// reads Connected, within the harness's 15 s limit, so the test body starts with a live
        /// connection.
        /// </summary>
        RunningDriver Connected(string id)
        {
            _driver = new RunningDriver(id, _station.Port);
            Harness.WaitUntil(() => (string)_driver.Property("connectionStatus") == "Connected", "the driver connects");
            return _driver;
        }

        [Test]
        public void VersionStatusAndLicenceWithoutADevice()
        {
            // No port is given, so the driver gets no address setting; version, status and the UI
            // definition still have to answer without any device.
            _driver = new RunningDriver("unlicensed");
            Assert.That((string)_driver.Api("version")["data"]["version"], Is.EqualTo("1.0.0.0"));
            Assert.That((bool)_driver.Api("status")["data"]["Licensed"], Is.False);
            Assert.That(_driver.Controller.Entity.UiDefinition, Does.Contain("Driver not licensed"));

            // A key goes to the licence service, which refuses it: still no licence.
            _driver.Dispose();
            // The first driver was disposed just above because teardown only disposes the one left
            // in _driver at the end.
            _driver = new RunningDriver("refused", licenceKey: "ABCD-EFGH");
            Assert.That((bool)_driver.Api("status")["data"]["Licensed"], Is.False);
            Assert.That(_driver.Controller.Entity.UiDefinition, Does.Contain("Driver not licensed"));
        }

        [Test]
        public void EventMapNamesEveryRaisedEvent()
        {
            _driver = new RunningDriver("map");
            // Each entry of the event map carries a CrestronEventId; the test expects 23 of them,
            // including switch 4, input 4, relay 1 and noise events.
            var ids = _driver.Api("event-map")["data"].Select(m => (string)m["CrestronEventId"]).ToList();
            Assert.That(ids, Has.Count.EqualTo(23));
            Assert.That(ids, Does.Contain("switch4Deactivated").And.Contain("input4Closed").And.Contain("relay1Activated").And.Contain("noiseDetected"));
        }

        [Test]
        public void PredictSwitchNeedsASwitchNumber()
        {
            _driver = new RunningDriver("predict-empty");
            // An empty JSON object has no SwitchNumber; Api adds the HTTP status under "http",
            // which must be 400, alongside a "fail" status.
            var answer = _driver.Api("predict-switch", new { });
            Assert.That((int)answer["http"], Is.EqualTo(400));
            Assert.That((string)answer["status"], Is.EqualTo("fail"));
        }

        [Test]
        public void TroubleshootAWorkingDoorStation()
        {
            // The report text serves as the assertion message, so a failing check prints the whole
            // report.
            var report = Connected("troubleshoot").Api("troubleshoot")["data"];
            Assert.That((bool)report["AllClear"], Is.True, (string)report["ReportText"]);
            // Switch 1 shows 1s because Harness.StartDoorStation gives it a 1 second on-duration.
            Assert.That((string)report["ReportText"], Does.Contain("Switch 1 (monostable, 1s), Switch 2 (bistable, 5s)"));

            // The panel's self-signed certificate is accepted for the panel, not for every other host.
#pragma warning disable SYSLIB0014
            var other = Assert.Throws<WebException>(() => WebRequest.Create("https://localhost:" + _station.Port + "/api/system/info").GetResponse());
#pragma warning restore SYSLIB0014
            // This request goes from the test process to the panel's port under the name localhost
            // and must fail before any HTTP answer arrives. A ProtocolError status would mean the
            // 2N replied, so the certificate would have been accepted for this client too.
            Assert.That(other.Status, Is.Not.EqualTo(WebExceptionStatus.ProtocolError), "the 2N's 401 means the certificate was taken");
        }

        [Test]
        public void TroubleshootWithoutARegisteredSipAccount()
        {
            // This test needs its own unregistered station; the finally block stops it even when
            // an assertion fails.
            var station = Harness.StartDoorStation(sipRegistered: false);
            try
            {
                _driver = new RunningDriver("no-sip", station.Port);
                // Checks are listed in CheckId order, which RulesTests asserts, so the enum value
                // indexes the SIP check directly.
                var sip = _driver.Api("troubleshoot")["data"]["Checks"][(int)CheckId.Sip];
                Assert.That(sip["Status"].ToObject<CheckStatus>(), Is.EqualTo(CheckStatus.Warn), (string)sip["Detail"]);
            }
            finally
            {
                station.StopAsync().Wait();
            }
        }

        [Test]
        public void TroubleshootWithAWrongPassword()
        {
            // Only the password differs from a working setup. The first two checks pass,
            // credentials fail, and the four checks after that are skipped rather than failed.
            _driver = new RunningDriver("wrong-password", _station.Port, password: "wrong");
            var checks = _driver.Api("troubleshoot")["data"]["Checks"];
            Assert.That(checks.Select(c => c["Status"].ToObject<CheckStatus>()), Is.EqualTo(new[]
                { CheckStatus.Pass, CheckStatus.Pass, CheckStatus.Fail, CheckStatus.Skip, CheckStatus.Skip, CheckStatus.Skip, CheckStatus.Skip }));
        }

        [Test]
        public void TroubleshootWhereNothingListens()
        {
            // FreePort returns a port that was just released, so nothing answers on it. The first
            // check fails, and FailureCount stays at 1 because the later checks are skipped.
            _driver = new RunningDriver("nothing-listens", Harness.FreePort());
            var report = _driver.Api("troubleshoot")["data"];
            Assert.That(report["Checks"][0]["Status"].ToObject<CheckStatus>(), Is.EqualTo(CheckStatus.Fail));
            Assert.That((int)report["FailureCount"], Is.EqualTo(1));
        }

        [Test]
        public void PredictSwitchFromTheDevicesSetup()
        {
            // The station's switch 1 is monostable with a 1 s on-duration, and switch 3 does not
            // actuate; the switch test below finds it disabled. Switch 9 gives status "error"
            // instead of a prediction.
            Connected("predict");
            var monostable = _driver.Api("predict-switch", new { SwitchNumber = 1 })["data"];
            Assert.That((bool)monostable["WillActuate"], Is.True);
            Assert.That((string)monostable["Behaviour"], Does.StartWith("Momentary pulse").And.Contain("for 1 s"));
            Assert.That((bool)_driver.Api("predict-switch", new { SwitchNumber = 3 })["data"]["WillActuate"], Is.False);
            Assert.That((string)_driver.Api("predict-switch", new { SwitchNumber = 9 })["status"], Is.EqualTo("error"));
        }

        [Test]
        public void AnInputClosedAtTheDoorReachesTheHost()
        {
            Connected("input");
            // Closing input 3 has to show up in four places: the input3Closed event, the io3closed
            // and io3open properties, the newest event-log entry at index 0, and Inputs[2] in
            // status, whose list is zero-based.
            _station.SetInput(3, true);
            Harness.WaitUntil(() => _driver.Events.Contains("input3Closed"), "input3Closed is raised");
            Assert.That(_driver.Property("io3closed"), Is.True);
            Assert.That(_driver.Property("io3open"), Is.False);
            Assert.That((string)_driver.Api("event-log")["data"][0]["CrestronEvent"], Is.EqualTo("input3Closed"));
            Assert.That((bool)_driver.Api("status")["data"]["Inputs"][2]["Closed"], Is.True);
            // Reopened so that later tests see the shared station's input 3 open again.
            _station.SetInput(3, false);

            _station.PressCallButton();
            Harness.WaitUntil(() => _driver.Events.Contains("callButtonPressed"), "callButtonPressed is raised");
        }

        [Test]
        public void TheDriverGoesDisconnectedWhenTheDeviceStops()
        {
            // This test uses a station of its own, because stopping the shared one would break the
            // tests that run after it.
            var station = Harness.StartDoorStation();
            _driver = new RunningDriver("stopping", station.Port);
            Harness.WaitUntil(() => (string)_driver.Property("connectionStatus") == "Connected", "the driver connects");
            // After the stop, the wait passes only once the driver notices on its own that the
            // device is gone and sets connectionStatus to Disconnected.
            station.StopAsync().Wait();
            Harness.WaitUntil(() => (string)_driver.Property("connectionStatus") == "Disconnected", "the driver sees the 2N go");
            Assert.That((bool)_driver.Api("status")["data"]["Connected"], Is.False);
        }

        [Test]
        public void SwitchCommandsAndProgrammingActions()
        {
            Connected("switches");
            // S1Open pulses the monostable switch 1, which is released after its 1 s on-duration;
            // the index comparison checks that Activated was recorded before Deactivated.
            _driver.Controller.SendCommand("S1Open");
            Harness.WaitUntil(() => _driver.Events.Contains("switch1Deactivated"), "monostable switch 1 releases by itself");
            Assert.That(_driver.Events.IndexOf("switch1Activated"), Is.LessThan(_driver.Events.IndexOf("switch1Deactivated")));

            _driver.Controller.RunProgrammingAction("switch2On");
            // Switches[1] is switch 2. The bool? cast lets a missing or null Active read as not
            // latched yet instead of throwing.
            Harness.WaitUntil(() => (bool?)_driver.Api("status")["data"]["Switches"][1]["Active"] == true, "bistable switch 2 latches");
            _driver.Controller.SendCommand("S2Close");
            Harness.WaitUntil(() => _driver.Events.Contains("switch2Deactivated"), "S2Close releases switch 2");

            // With Open true, test-switch turns switch 2 on again, so switch2Activated is expected
            // twice: once from switch2On and once from here.
            var test = _driver.Api("test-switch", new { SwitchNumber = 2, Open = true })["data"];
            Assert.That((bool)test["Ok"], Is.True);
            Harness.WaitUntil(() => _driver.Events.Count(e => e == "switch2Activated") == 2, "test-switch switches it on");
            // Switches switch 2 off again; this answer is not checked.
            _driver.Api("test-switch", new { SwitchNumber = 2, Open = false });

            var refused = _driver.Api("test-switch", new { SwitchNumber = 3, Open = true })["data"];
            Assert.That((bool)refused["Ok"], Is.False);
            Assert.That((string)refused["Message"], Does.Contain("disabled"));
        }

        [Test]
        public void DialAndHangup()
        {
            Connected("calls");
            // With no call in progress, test-hangup answers Ok false with a message rather than an
            // error status.
            var noCall = _driver.Api("test-hangup")["data"];
            Assert.That((bool)noCall["Ok"], Is.False);
            Assert.That((string)noCall["Message"], Is.EqualTo("There is no call to end."));

            // CallActive in the status route is polled until it turns true after DIAL, and then
            // until it turns false after HANGUP.
            _driver.Controller.SendCommand("DIAL");
            Harness.WaitUntil(() => (bool)_driver.Api("status")["data"]["CallActive"], "the call is active");
            _driver.Controller.SendCommand("HANGUP");
            Harness.WaitUntil(() => !(bool)_driver.Api("status")["data"]["CallActive"], "the call has ended");
        }
    }
}
