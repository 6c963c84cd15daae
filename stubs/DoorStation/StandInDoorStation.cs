// Stand-in for a 2N IP door station: the device's HTTPS API (the paths in ../shared/2n-api.md) on
// 127.0.0.1 with a self-signed certificate made at start and Basic auth. It holds its own state:
// switches 1-4, inputs 1-4, output1, relay1, a SIP account, calls and an event log. What happens at a real door
// is made to happen through the methods below or, by hand, through /sim/... (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TwoNStandIn
{
    public sealed class SwitchSetup
    {
        public bool Enabled { get; set; } = true;
        public string Mode { get; set; } = "monostable";
        public int OnDurationSeconds { get; set; } = 5;
    }

    public sealed class DoorStationSettings
    {
        public int Port { get; set; } = 8443;
        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "2n";
        public bool SipRegistered { get; set; } = true;
        public SwitchSetup Switch1 { get; set; } = new SwitchSetup();
        public SwitchSetup Switch2 { get; set; } = new SwitchSetup { Mode = "bistable" };
        public SwitchSetup Switch3 { get; set; } = new SwitchSetup { Enabled = false };
        public SwitchSetup Switch4 { get; set; } = new SwitchSetup { Enabled = false };
    }

    public sealed class StandInDoorStation
    {
        static readonly string[] EventNames =
            { "SwitchStateChanged", "InputChanged", "OutputChanged", "KeyPressed", "MotionDetected", "NoiseDetected", "CallStateChanged" };

        readonly DoorStationSettings _settings;
        readonly SwitchSetup[] _switches;
        readonly object _lock = new object();
        readonly bool[] _switchActive = new bool[5], _inputClosed = new bool[5];
        readonly int[] _switchGeneration = new int[5];
        /// <summary>
        /// In this stub, output1 and relay1 never change: nothing writes them and io/ctrl is an
        /// unknown function here. io/status therefore always reports 0 for both and no
        /// OutputChanged event is ever queued, whereas a real 2N reports and announces its outputs'
        /// actual state.
        /// </summary>
        readonly bool _output1 = false, _relay1 = false;
        readonly Dictionary<int, string> _calls = new Dictionary<int, string>();
        readonly List<JsonObject> _events = new List<JsonObject>();
        readonly Dictionary<long, (string[] Filter, long Cursor)> _subscriptions = new Dictionary<long, (string[], long)>();
        TaskCompletionSource<bool> _queued = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        long _nextId = 1;
        int _nextSession = 1;
        WebApplication _app;

        public StandInDoorStation(DoorStationSettings settings)
        {
            _settings = settings;
            _switches = new[] { null, settings.Switch1, settings.Switch2, settings.Switch3, settings.Switch4 };
        }

        /// <summary>The port it listens on, once started.</summary>
        public int Port { get; private set; }

        public async Task StartAsync()
        {
            using var key = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=2N stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, _settings.Port, l => l.UseHttps(certificate)));
            _app = builder.Build();
            _app.Map("/api/{**path}", Api);
            _app.Map("/sim/{what}", (string what, int? port, string state) => Simulate(what, port ?? 1, state));
            await _app.StartAsync();
            Port = new Uri(_app.Urls.First()).Port;
        }

        public Task StopAsync() => _app.StopAsync();

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        // What happens at the door.
        public void SetInput(int port, bool closed)
        {
            lock (_lock)
            {
                if (_inputClosed[port] == closed) return;
                _inputClosed[port] = closed;
                Queue("InputChanged", new JsonObject { ["port"] = "input" + port, ["state"] = closed });
            }
        }

        public void PressCallButton() => Queue("KeyPressed", new JsonObject { ["key"] = "%1" });

        public void DetectMotion() => Queue("MotionDetected", new JsonObject { ["state"] = "in" });

        public void DetectNoise() => Queue("NoiseDetected", new JsonObject { ["state"] = "in" });

        IResult Simulate(string what, int port, string state)
        {
            switch (what)
            {
                case "input": SetInput(port, state == "closed"); break;
                case "button": PressCallButton(); break;
                case "motion": DetectMotion(); break;
                case "noise": DetectNoise(); break;
                default: return Results.NotFound();
            }
            return Results.Ok();
        }

        async Task<IResult> Api(HttpContext context, string path)
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(_settings.Username + ":" + _settings.Password));
            if (context.Request.Headers.Authorization.ToString() != expected) return Results.Text("401 Unauthorized", "text/plain", null, 401);

            var query = context.Request.Query;
            try
            {
                return Success(path == "log/pull"
                    ? await Pull(long.Parse(query["id"]), int.Parse(query["timeout"].FirstOrDefault() ?? "0"), context)
                    : Answer(path, query));
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new JsonObject { ["success"] = false, ["error"] = new JsonObject { ["code"] = 12, ["description"] = ex.Message } });
            }
        }

        static IResult Success(JsonObject result) =>
            Results.Json(result == null ? new JsonObject { ["success"] = true } : new JsonObject { ["success"] = true, ["result"] = result });

        JsonObject Answer(string path, IQueryCollection query)
        {
            lock (_lock)
            {
                switch (path)
                {
                    case "system/info":
                        // The identity and firmware are fixed here; a real 2N reports its own
                        // model, version and name.
                        return new JsonObject { ["variant"] = "2N IP Verso", ["swVersion"] = "2.40.0.0", ["deviceName"] = "2N stand-in" };
                    case "system/caps":
                        // The automation option always shows as active and licensed, whatever
                        // licences a real device holds.
                        return new JsonObject { ["options"] = new JsonObject { ["automation"] = "active,licensed" } };
                    case "switch/caps":
                        return Switches(n => new JsonObject
                        {
                            ["switch"] = n, ["enabled"] = _switches[n].Enabled, ["mode"] = _switches[n].Mode,
                            ["switchOnDuration"] = _switches[n].OnDurationSeconds,
                        });
                    case "switch/status":
                        return Switches(n => new JsonObject { ["switch"] = n, ["active"] = _switchActive[n] });
                    case "switch/ctrl":
                        Switch(SwitchNumber(query["switch"]), query["action"]);
                        return null;
                    case "io/caps":
                        return Ports((name, output) => new JsonObject { ["port"] = name, ["type"] = output ? "output" : "input" });
                    case "io/status":
                        return Ports((name, output) => new JsonObject { ["port"] = name, ["state"] = State(name) ? 1 : 0 });
                    case "log/caps":
                        return new JsonObject { ["events"] = new JsonArray(EventNames.Select(e => (JsonNode)e).ToArray()) };
                    case "log/subscribe":
                        var id = _subscriptions.Count + 1L;
                        var filter = query["filter"].ToString();
                        _subscriptions[id] = (filter.Length == 0 ? EventNames : filter.Split(','), _nextId - 1);
                        return new JsonObject { ["id"] = id };
                    case "phone/status":
                        return new JsonObject
                        {
                            ["accounts"] = new JsonArray(new JsonObject { ["account"] = 1, ["registered"] = _settings.SipRegistered }),
                        };
                    case "call/status":
                        return new JsonObject
                        {
                            ["sessions"] = new JsonArray(_calls.Select(c => (JsonNode)new JsonObject
                                { ["session"] = c.Key, ["direction"] = "outgoing", ["state"] = c.Value }).ToArray()),
                        };
                    case "call/dial":
                        if (string.IsNullOrEmpty(query["number"])) throw new ArgumentException("parameter 'number' is missing");
                        var session = _nextSession++;
                        // A dialled call stays ringing here until call/hangup. On a real 2N the
                        // call moves on as the far end answers or ends it, with a CallStateChanged
                        // event for each state.
                        _calls[session] = "ringing";
                        QueueCall(session, "ringing");
                        return new JsonObject { ["session"] = session };
                    case "call/hangup":
                        int ended;
                        if (!int.TryParse(query["session"], out ended) || !_calls.Remove(ended))
                            throw new ArgumentException("no call session " + query["session"]);
                        QueueCall(ended, "terminated");
                        return null;
                    default:
                        throw new ArgumentException("unknown function " + path);
                }
            }
        }

        JsonObject Switches(Func<int, JsonObject> describe) =>
            new JsonObject { ["switches"] = new JsonArray(Enumerable.Range(1, 4).Select(n => (JsonNode)describe(n)).ToArray()) };

        JsonObject Ports(Func<string, bool, JsonObject> describe) =>
            new JsonObject
            {
                ["ports"] = new JsonArray(Enumerable.Range(1, 4).Select(n => (JsonNode)describe("input" + n, false))
                    .Append(describe("output1", true)).Append(describe("relay1", true)).ToArray()),
            };

        bool State(string port) =>
            port == "output1" ? _output1 : port == "relay1" ? _relay1 : _inputClosed[port[^1] - '0'];

        static int SwitchNumber(string value)
        {
            int n;
            if (!int.TryParse(value, out n) || n < 1 || n > 4) throw new ArgumentException("invalid switch " + value);
            return n;
        }

        void Switch(int n, string action)
        {
            if (action != "on" && action != "off") throw new ArgumentException("invalid action " + action);
            if (!_switches[n].Enabled) throw new ArgumentException("switch " + n + " is disabled");

            var generation = ++_switchGeneration[n];
            SetSwitch(n, action == "on");
            if (action == "on" && _switches[n].Mode == "monostable")
                Task.Delay(TimeSpan.FromSeconds(_switches[n].OnDurationSeconds)).ContinueWith(_ =>
                {
                    lock (_lock)
                        if (_switchGeneration[n] == generation) SetSwitch(n, false);
                });
        }

        void SetSwitch(int n, bool active)
        {
            if (_switchActive[n] == active) return;
            _switchActive[n] = active;
            Queue("SwitchStateChanged", new JsonObject { ["switch"] = n, ["state"] = active });
        }

        void QueueCall(int session, string state) =>
            Queue("CallStateChanged", new JsonObject { ["session"] = session, ["state"] = state, ["direction"] = "outgoing" });

        void Queue(string name, JsonObject parameters)
        {
            lock (_lock)
            {
                _events.Add(new JsonObject
                {
                    ["id"] = _nextId++, ["utcTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["event"] = name, ["params"] = parameters,
                });
                _queued.TrySetResult(true);
                _queued = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>Answers the subscription's next events as soon as there are any, else none after the timeout.</summary>
        async Task<JsonObject> Pull(long id, int timeoutSeconds, HttpContext context)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _app.Lifetime.ApplicationStopping);
            while (true)
            {
                Task queued;
                lock (_lock)
                {
                    if (!_subscriptions.TryGetValue(id, out var subscription)) throw new ArgumentException("no subscription " + id);
                    var ready = _events.Where(e => (long)e["id"] > subscription.Cursor && subscription.Filter.Contains((string)e["event"])).ToList();
                    if (ready.Count > 0 || DateTime.UtcNow >= deadline)
                    {
                        _subscriptions[id] = (subscription.Filter, _nextId - 1);
                        return new JsonObject { ["events"] = new JsonArray(ready.Select(e => e.DeepClone()).ToArray()) };
                    }
                    queued = _queued.Task;
                }

                await Task.WhenAny(queued, Task.Delay(deadline - DateTime.UtcNow, stop.Token)).ConfigureAwait(false);
                if (stop.IsCancellationRequested)
                {
                    // The device going away drops its connections.
                    context.Abort();
                    throw new OperationCanceledException();
                }
            }
        }
    }
}
