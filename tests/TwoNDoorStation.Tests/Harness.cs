using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using Sellevan.Chome.TwoNDoorStation;
using TwoNStandIn;

namespace TwoNDoorStation.Tests
{
    [SetUpFixture]
    public class Harness
    {
        public static int CwsPort;

        [OneTimeSetUp]
        public void PickCommissioningPort()
        {
            CwsPort = FreePort();
            Environment.SetEnvironmentVariable("CWS_PORT", CwsPort.ToString());
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port; the listener is stopped
        /// right away and only the number is kept.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static StandInDoorStation StartDoorStation(bool sipRegistered = true)
        {
            // Switch 1 gets a 1 s on-duration, which the driver tests' expected texts and the
            // monostable release rely on; callers read the bound port from station.Port.
            var station = new StandInDoorStation(new DoorStationSettings { Port = 0, SipRegistered = sipRegistered, Switch1 = { OnDurationSeconds = 1 } });
            station.StartAsync().GetAwaiter().GetResult();
            return station;
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 15 s, then evaluates the condition once more inside the
            // assertion, so a success that comes late still passes and a timeout fails with the
            // given description.
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(50);
            Assert.That(condition(), Is.True, what);
        }
    }

    /// <summary>A driver created through its entry point, as the host does, with what it raises recorded.</summary>
    public sealed class RunningDriver : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        readonly List<string> _events = new List<string>();
        readonly string _id;

        public RunningDriver(string id, int devicePort = 0, string password = "2n", string licenceKey = null)
        {
            _id = id;
            Controller = new TwoNDoorStationEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(id));
            // Subscribed before Configure so that events raised while the settings are applied are
            // recorded too; the lock guards the list against the thread that raises events.
            Controller.Entity.EventRaised += e => { lock (_events) _events.Add(e); };
            var settings = new Dictionary<string, string> { ["username"] = "admin", ["password"] = password, ["dialNumber"] = "100" };
            // With devicePort 0 no address is set, which leaves the driver without a device.
            if (devicePort != 0) settings["address"] = "127.0.0.1:" + devicePort;
            if (licenceKey != null) settings["licenceKey"] = licenceKey;
            Controller.Configure(settings);
        }

        public DriverController Controller { get; }

        public List<string> Events
        {
            // Returns a copy taken under the lock, so callers can search it while new events keep
            // arriving.
            get { lock (_events) return new List<string>(_events); }
        }

        public object Property(string name) => Controller.Entity.GetProperty(name);

        /// <summary>Calls a commissioning route over HTTP; the answer with its HTTP status as "http".</summary>
        public JObject Api(string route, object body = null)
        {
            // Posts to /id/route on the shared commissioning port and sends an empty string when
            // the body is null. The reply has to be JSON, because it is parsed into a JObject
            // whatever the status code.
            var response = Http.PostAsync("http://127.0.0.1:" + Harness.CwsPort + "/" + _id + "/" + route,
                new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
            var answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            answer["http"] = (int)response.StatusCode;
            return answer;
        }

        public void Dispose() => Controller.Dispose();
    }
}
