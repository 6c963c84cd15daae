/*
 * Keeps one 2N door station's state in step with the device and turns its changes into Crestron
 * Home properties and events. Settings arrive through ApplySettings, which rechecks the licence
 * and calls StartLink only when the address or account changes. StartLink starts RunLink on a pool
 * thread. RunLink reads the switch and port state, subscribes to the 2N event log and long-polls
 * it, passing each event through HandleDeviceEvent, UpdateSwitch or UpdatePort, and Report.
 * Touch-panel commands, programming actions and the commissioning calls all reach the 2N through
 * Call on the current TwoNApi. After construction, _status is only read or written under _lock,
 * because the link thread and callers share it; GetStatus hands out a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.TwoNDoorStation.Commissioning;
using Sellevan.Chome.TwoNDoorStation.Cws;
using Sellevan.Chome.TwoNDoorStation.Licensing;
using Sellevan.Chome.TwoNDoorStation.Link;
using Sellevan.Chome.TwoNDoorStation.Startup;
using Sellevan.Chome.TwoNDoorStation.Ui;
using Sellevan.Crestron.Cws;
using Sellevan.Licensing;
using Sellevan.Logging.Abstractions;
using Sellevan.TwoNDoorStation.Engine.Troubleshooting;
using Sellevan.TwoNDoorStation.Engine.WhatIf;

namespace Sellevan.Chome.TwoNDoorStation
{
    /// <summary>
    /// One 2N door station as Crestron Home sees it: its settings, licence, touch-panel page, the
    /// commissioning API, and the live link that turns the 2N's event log into Crestron events.
    /// </summary>
    public class TwoNDoorStationEntity : DriverEntity, ICommissioningHost
    {
        public const string ProductId = "SellevanTwoNDoorStation";

        // As many as DoorStationUi offers.
        const int SwitchCount = 4;
        const int InputCount = 4;

        /// <summary>
        /// The HTTP timeout in StartLink is this plus 5 seconds. A pull that waits its full 10
        /// seconds therefore still answers before HttpClient gives up at 15.
        /// </summary>
        const int PullTimeoutSeconds = 10;
        /// <summary>
        /// Pause after a failed round before RunLink tries again. The wait is on the cancel handle,
        /// so replacing or disposing the link ends it early.
        /// </summary>
        const int RetryMs = 5000;
        /// <summary>
        /// Sent to log/subscribe so the 2N only queues these events for this driver; each name has
        /// a case in HandleDeviceEvent.
        /// </summary>
        const string EventFilter = "SwitchStateChanged,InputChanged,OutputChanged,KeyPressed,MotionDetected,NoiseDetected,CallStateChanged";

        /// <summary>
        /// Guards _status and _callSession, which the link thread writes while commands and
        /// commissioning calls read them.
        /// </summary>
        readonly object _lock = new object();
        readonly EventLogBuffer _eventLog = new EventLogBuffer();
        readonly CommissioningStatus _status;
        readonly ILog _log;

        /// <summary>
        /// Set only by ApplySettings, which compares the first three with the new settings to
        /// decide whether the link must be rebuilt.
        /// </summary>
        string _address, _username, _password, _dialNumber;
        /// <summary>
        /// Starts as Unverified, so a first ApplySettings with an empty key changes nothing and the
        /// UI built below stays in use.
        /// </summary>
        LicenceState _licence = LicenceState.Unverified;
        string _uiDefinition = DoorStationUi.Build(false);
        /// <summary>
        /// _api and _link are replaced together by StartLink; Call reads _api, while RunLink keeps
        /// its own references.
        /// </summary>
        TwoNApi _api;
        CancellationTokenSource _link;
        /// <summary>
        /// Set by TestDial or by a CallStateChanged event, and cleared when the call is terminated;
        /// TestHangup refuses while it is null.
        /// </summary>
        int? _callSession;

        public TwoNDoorStationEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            ControllerId = args.ControllerId;
            DriverVersion = resources.DriverAssembly.GetName().Version.ToString();
            // Crestron Home's settings reach the entity through this delegate, so ApplySettings is
            // where the link is first started.
            ConfigurationController = new ConfigurationController(ApplySettings);
            // Needs DriverVersion and ControllerId, so it comes after them.
            _log = DriverLog.ForInstance(ProductId, DriverVersion, ControllerId);

            // Input n is kept at index n - 1, which UpdatePort relies on when it stores a port's
            // state.
            _status = new CommissioningStatus
            {
                Switches = Enumerable.Range(1, SwitchCount).Select(n => new SwitchState { Number = n }).ToList(),
                Inputs = Enumerable.Range(1, InputCount).Select(n => new InputState { Number = n }).ToList(),
            };
            // Gives Crestron Home a value for every property before the link has connected.
            SetProperty("connectionStatus", "Disconnected");
            for (int n = 1; n <= InputCount; n++)
            {
                SetProperty("io" + n + "open", false);
                SetProperty("io" + n + "closed", false);
            }

            new CommissioningApi(new CwsController(), this, ControllerId + "/");
        }

        public string ControllerId { get; }

        public ConfigurationController ConfigurationController { get; }

        public string DriverVersion { get; }

        public override string UiDefinition => _uiDefinition;

        /// <summary>
        /// TryGetValue leaves null for a missing key, so an absent setting counts the same as a
        /// cleared one in the comparisons below.
        /// </summary>
        void ApplySettings(IReadOnlyDictionary<string, string> settings)
        {
            string address, username, password, licenceKey, dialNumber;
            settings.TryGetValue("address", out address);
            settings.TryGetValue("username", out username);
            settings.TryGetValue("password", out password);
            settings.TryGetValue("dialNumber", out dialNumber);
            settings.TryGetValue("licenceKey", out licenceKey);

            // An empty key gives Unverified without a check; any other key is validated against
            // this product and controller, giving Licensed or Rejected.
            var licence = string.IsNullOrEmpty(licenceKey)
                ? LicenceState.Unverified
                : LicenceService.Validate(ProductId, ControllerId, licenceKey) ? LicenceState.Licensed : LicenceState.Rejected;
            // The UI definition and the log line change only when the licence state changes, not
            // on every settings save.
            if (licence != _licence)
            {
                _licence = licence;
                _uiDefinition = DoorStationUi.Build(licence == LicenceState.Licensed);
                _log.Event(LogEventLevel.Information, "Licence {Licence}", licence);
            }

            // Taken every time because dialling needs no new link.
            _dialNumber = dialNumber;
            // String == compares by value and treats null as equal to null, so saving unchanged
            // settings keeps the running link.
            if (address == _address && username == _username && password == _password) return;

            _address = address;
            _username = username;
            _password = password;
            StartLink();
        }

        /// <summary>Replaces the link to the 2N with one for the current address and account.</summary>
        void StartLink()
        {
            // Cancel comes before Dispose. A Get that the dispose aborts then throws into a
            // RunLink whose token is already cancelled, and that RunLink returns without logging a
            // warning.
            _link?.Cancel();
            _api?.Dispose();
            _api = null;
            // Shows Disconnected until the new link has subscribed, and stays so when the address
            // is cleared.
            SetConnected(false);
            // With no address, _api stays null, and Call answers "No 2N address is set."
            if (string.IsNullOrEmpty(_address)) return;

            // The locals are captured so the task keeps this link's token and client even after a
            // later StartLink replaces the fields.
            var link = _link = new CancellationTokenSource();
            var api = _api = new TwoNApi(_address, _username, _password, TimeSpan.FromSeconds(PullTimeoutSeconds + 5));
            Task.Run(() => RunLink(api, link.Token));
        }

        /// <summary>
        /// Each round reads the device info, the switch and port state, and subscribes, then pulls
        /// events until cancelled. Any failure marks the link disconnected, waits RetryMs and
        /// starts a whole new round with a fresh subscription.
        /// </summary>
        void RunLink(TwoNApi api, CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    var info = api.Get("system/info");
                    // DescribeDevice is given the reply's result wrapped back under "result", the
                    // shape of a whole 2N answer.
                    lock (_lock) _status.DeviceDescription = TroubleshooterService.DescribeDevice(new JObject { ["result"] = info });
                    // A reply without the array gives an empty loop rather than an error.
                    foreach (var item in api.Get("switch/status")["switches"] ?? new JArray())
                        UpdateSwitch(item.Value<int>("switch"), item.Value<bool>("active"));
                    foreach (var port in api.Get("io/status")["ports"] ?? new JArray())
                        UpdatePort(port.Value<string>("port"), port.Value<int>("state") == 1);

                    var id = api.Get("log/subscribe", "filter=" + EventFilter).Value<long>("id");
                    // Connected is set only once the subscription exists, so the property means
                    // events are flowing.
                    SetConnected(true);
                    _log.Event(LogEventLevel.Information, "Connected to the 2N at {Address}", _address);

                    // Each pull waits up to PullTimeoutSeconds for events; cancellation is checked
                    // between pulls.
                    while (!cancel.IsCancellationRequested)
                        foreach (var item in api.Get("log/pull", "id=" + id + "&timeout=" + PullTimeoutSeconds)["events"] ?? new JArray())
                            HandleDeviceEvent(item.Value<string>("event"), item["params"] as JObject ?? new JObject());
                }
                catch (Exception ex)
                {
                    // A cancelled link has been replaced or disposed, and StartLink has already
                    // set the connection state, so it leaves quietly.
                    if (cancel.IsCancellationRequested) return;
                    SetConnected(false);
                    _log.Event(LogEventLevel.Warning, "The 2N at {Address} is not answering: {Reason}", _address, ex.GetBaseException().Message);
                    // WaitOne returns early on cancellation, and the outer loop condition then
                    // ends the task.
                    cancel.WaitHandle.WaitOne(RetryMs);
                }
            }
        }

        void SetConnected(bool connected)
        {
            lock (_lock) _status.Connected = connected;
            SetProperty("connectionStatus", connected ? "Connected" : "Disconnected");
        }

        /// <summary>
        /// Event names not listed here are ignored.
        /// </summary>
        void HandleDeviceEvent(string name, JObject p)
        {
            switch (name)
            {
                case "SwitchStateChanged":
                    var number = p.Value<int>("switch");
                    var active = p.Value<bool>("state");
                    UpdateSwitch(number, active);
                    Report(active ? DeviceEventType.SwitchActivated : DeviceEventType.SwitchDeactivated, number);
                    break;
                case "InputChanged":
                    var closed = p.Value<bool>("state");
                    // UpdatePort answers the input's number, which Report uses as the Crestron
                    // input index.
                    var input = UpdatePort(p.Value<string>("port"), closed);
                    Report(closed ? DeviceEventType.InputClosed : DeviceEventType.InputOpened, input);
                    break;
                case "OutputChanged":
                    var on = p.Value<bool>("state");
                    // relay1 gives -1 and is reported as a relay change; any other port, output1
                    // among them, as an output change. Both always use index 1.
                    if (UpdatePort(p.Value<string>("port"), on) < 0)
                        Report(on ? DeviceEventType.RelayActivated : DeviceEventType.RelayDeactivated, 1);
                    else
                        Report(on ? DeviceEventType.OutputActivated : DeviceEventType.OutputDeactivated, 1);
                    break;
                case "KeyPressed":
                    Report(DeviceEventType.CallButtonPressed, 1);
                    break;
                case "MotionDetected":
                case "NoiseDetected":
                    // Only the start of motion or noise ("in") is reported; other states are
                    // dropped.
                    if (p.Value<string>("state") == "in")
                        Report(name == "MotionDetected" ? DeviceEventType.MotionDetected : DeviceEventType.NoiseDetected, 1);
                    break;
                case "CallStateChanged":
                    lock (_lock)
                    {
                        // Any state but "terminated" counts as a live call and keeps the 2N's
                        // session for HANGUP; a missing session gives null.
                        _status.CallActive = p.Value<string>("state") != "terminated";
                        _callSession = _status.CallActive ? p.Value<int?>("session") : null;
                    }
                    break;
            }
        }

        void UpdateSwitch(int number, bool active)
        {
            lock (_lock)
            {
                var known = _status.Switches.FirstOrDefault(s => s.Number == number);
                if (known != null) known.Active = active;
                // Switch 1 also drives Output1Active, so the status shows output 1 following it.
                if (number == 1) _status.Output1Active = active;
            }
        }

        /// <summary>Keeps the state of an io port; answers its number, or -1 for relay1.</summary>
        int UpdatePort(string port, bool state)
        {
            if (port == "relay1")
            {
                lock (_lock) _status.Relay1Active = state;
                return -1;
            }

            port = port ?? "";
            int number;
            // When there are no trailing digits, the match is empty, TryParse fails and number
            // stays 0.
            int.TryParse(Regex.Match(port, @"\d+$").Value, out number);
            if (!port.StartsWith("input") || number < 1 || number > InputCount) return number;

            lock (_lock) _status.Inputs[number - 1].Closed = state;
            // Both properties are set, so for a known input exactly one of them is true.
            SetProperty("io" + number + "open", !state);
            SetProperty("io" + number + "closed", state);
            return number;
        }

        /// <summary>
        /// Every event goes into the event log and the last-event status, even when its mapping
        /// does not fire; only mappings that fire raise a Crestron event.
        /// </summary>
        void Report(DeviceEventType type, int index)
        {
            var mapping = EventMap.Map(type, index);
            // Local time, as shown in the commissioning event log.
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _eventLog.Add(new EventLogEntry { Time = time, Event = mapping.DeviceEvent, CrestronEvent = mapping.CrestronEventId });
            lock (_lock)
            {
                _status.LastEvent = mapping.DeviceEvent;
                _status.LastEventTime = time;
            }
            if (mapping.Fires) RaiseEvent(mapping.CrestronEventId);
        }

        public override void HandleCommand(string command)
        {
            var result = Execute(command);
            // The result is only logged; Crestron Home gets nothing back from a command.
            _log.Event(result.Ok ? LogEventLevel.Information : LogEventLevel.Warning, "Command {Command}: {Result}", command, result.Message);
        }

        /// <summary>
        /// Programming actions take the same path, and Execute tells the two kinds apart by their
        /// pattern.
        /// </summary>
        public override void HandleProgrammingAction(string action) => HandleCommand(action);

        /// <summary>Touch-panel commands (S{n}Open, S{n}Close, DIAL, HANGUP) and programming actions (switch{n}On, switch{n}Off).</summary>
        CommissioningActionResult Execute(string command)
        {
            // Only one alternative matches, so the other groups are empty and concatenating them
            // yields the number. For example, "S2Open" gives groups 1 and 2 as "2" and "Open",
            // that is TestSwitch(2, true); "switch3Off" gives groups 3 and 4, that is
            // TestSwitch(3, false).
            var match = Regex.Match(command ?? "", @"^(?:S(\d+)(Open|Close)|switch(\d+)(On|Off))$");
            if (match.Success)
                return TestSwitch(int.Parse(match.Groups[1].Value + match.Groups[3].Value),
                    match.Groups[2].Value == "Open" || match.Groups[4].Value == "On");
            if (command == "DIAL") return TestDial();
            if (command == "HANGUP") return TestHangup();
            return new CommissioningActionResult { Ok = false, Message = "Unknown command." };
        }

        /// <summary>Runs one call at the 2N and says whether it took it.</summary>
        CommissioningActionResult Call(string done, string path, string query, Action<JObject> taken = null)
        {
            // _api is read once, so a StartLink running at the same time cannot make it null
            // between the check and the call.
            var api = _api;
            if (api == null) return new CommissioningActionResult { Ok = false, Message = "No 2N address is set." };
            try
            {
                var result = api.Get(path, query);
                taken?.Invoke(result);
                return new CommissioningActionResult { Ok = true, Message = done };
            }
            catch (Exception ex)
            {
                // Any failure, including a refusal by the 2N, becomes a failed result carrying the
                // innermost message; taken runs only on success.
                return new CommissioningActionResult { Ok = false, Message = ex.GetBaseException().Message };
            }
        }

        /// <summary>
        /// The switch number is not checked here; the 2N answers for switches it does not have.
        /// Switch 2 on sends "switch=2&amp;action=on".
        /// </summary>
        public CommissioningActionResult TestSwitch(int switchNumber, bool open) =>
            Call("Switch " + switchNumber + (open ? " switched on." : " switched off."),
                "switch/ctrl", "switch=" + switchNumber + "&action=" + (open ? "on" : "off"));

        public CommissioningActionResult TestDial()
        {
            if (string.IsNullOrEmpty(_dialNumber))
                return new CommissioningActionResult { Ok = false, Message = "No number to dial is set." };
            // The number is URL-escaped because it goes into the query string.
            return Call("Calling " + _dialNumber + ".", "call/dial", "number=" + Uri.EscapeDataString(_dialNumber),
                result => { lock (_lock) _callSession = result.Value<int>("session"); });
        }

        public CommissioningActionResult TestHangup()
        {
            int? session;
            // Read under the lock because the link thread also writes it.
            lock (_lock) session = _callSession;
            if (session == null) return new CommissioningActionResult { Ok = false, Message = "There is no call to end." };
            return Call("Call ended.", "call/hangup", "session=" + session);
        }

        public CommissioningStatus GetStatus()
        {
            lock (_lock)
            {
                // The JSON round trip gives the caller a deep copy, so callers never hold the
                // shared _status or its lists.
                var status = JsonConvert.DeserializeObject<CommissioningStatus>(JsonConvert.SerializeObject(_status));
                status.DeviceAddress = _address;
                status.Licensed = _licence == LicenceState.Licensed;
                return status;
            }
        }

        public IReadOnlyList<EventLogEntry> GetEventLog() => _eventLog.Snapshot();

        /// <summary>
        /// Uses the current settings with its own requests, not the live link's client.
        /// </summary>
        public TroubleshootReport RunTroubleshooter() => new TroubleshooterService(_address, _username, _password).Run();

        public SwitchPrediction PredictSwitch(int switchNumber)
        {
            var config = new TroubleshooterService(_address, _username, _password).ReadSwitchConfigs()
                .FirstOrDefault(c => c.Number == switchNumber);
            // A switch the 2N leaves out of its configuration cannot be predicted.
            if (config == null) throw new InvalidOperationException("The 2N does not report switch " + switchNumber + ".");
            return SwitchSimulator.Predict(config);
        }

        public IReadOnlyList<EventMapping> GetEventMap()
        {
            var map = new List<EventMapping>();
            foreach (DeviceEventType type in Enum.GetValues(typeof(DeviceEventType)))
            {
                // Switch events get one mapping per switch and input events one per input; every
                // other type gets a single mapping at index 1.
                var count = type == DeviceEventType.SwitchActivated || type == DeviceEventType.SwitchDeactivated ? SwitchCount
                    : type == DeviceEventType.InputClosed || type == DeviceEventType.InputOpened ? InputCount : 1;
                for (int index = 1; index <= count; index++) map.Add(EventMap.Map(type, index));
            }
            return map;
        }

        public override void Dispose()
        {
            // Same order as StartLink, so the link thread ends without a warning.
            _link?.Cancel();
            _api?.Dispose();
        }
    }
}
