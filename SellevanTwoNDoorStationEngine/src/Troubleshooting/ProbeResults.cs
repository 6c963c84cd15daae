namespace Sellevan.TwoNDoorStation.Engine.Troubleshooting
{
    using System.Collections.Generic;

    /// <summary>Which 2N API service a control need draws on.</summary>
    public enum TwoNService
    {
        /// <summary>The 2N <c>system</c> service — device info, license, firmware.</summary>
        System,
        /// <summary>The 2N <c>switch</c> service — strikes, relays, input state.</summary>
        Switch,
        /// <summary>The 2N <c>log</c>/logging service — how input open/close events are read.</summary>
        EventLog,
    }

    /// <summary>READ-ONLY raw evidence gathered over the 2N API; the shared evaluator judges it.</summary>
    /// <remarks>
    /// This class stays pure .NET Framework 4.7.2 / C# 7.3 with no Crestron/NUnit references, so
    /// <c>DoorStationTroubleshootEvaluator</c> builds and tests host-side.
    /// </remarks>
    public sealed class ProbeResults
    {
        /// <summary>The 2N's configured address as the driver sees it (informational for the report).</summary>
        public string DeviceAddress { get; set; }

        /// <summary>Human identity from the 2N <c>system</c> service (e.g. model/firmware), for the report.</summary>
        public string DeviceDescription { get; set; }

        /// <summary>The network answered (a TCP connect to the target address + port succeeded).</summary>
        public bool NetworkReachable { get; set; }

        /// <summary>The 2N HTTP API answered at all (what the driver's control channel posts to).</summary>
        public bool ApiResponded { get; set; }

        /// <summary>A credential probe the device actually validated — separates a wrong password from a working login.</summary>
        public bool CredentialsAccepted { get; set; }

        /// <summary>
        /// The 2N reported its HTTP API authentication as disabled — it will accept ANY credential, so a
        /// wrong saved username/password there stays invisible until a login is actually required.
        /// Reported, never failed: it explains a PASSING <see cref="CredentialsAccepted"/>.
        /// </summary>
        public bool AuthenticationDisabled { get; set; }

        /// <summary>The 2N <c>switch</c> service responded — it carries both input state and the switches.</summary>
        public bool SwitchAvailable { get; set; }

        /// <summary>The 2N <c>system</c> service responded — device identity/licence reads.</summary>
        public bool SystemAvailable { get; set; }

        /// <summary>The 2N <c>log</c>/logging service responded — the only way open/close INPUT EVENTS are read.</summary>
        public bool EventLogAvailable { get; set; }

        /// <summary>
        /// The 2N's automation licence flag — false means the unit is in limited mode and the Enhanced
        /// Integration licence should be installed. A licence POSTURE, not a service grant: a refusal can be
        /// licence-limited instead of scope-limited, so the two must not be read as one thing.
        /// </summary>
        public bool AutomationLicensed { get; set; }

        /// <summary>How many configured switches carry <c>Enabled = true</c> — the driver drives ONLY those.</summary>
        public int EnabledSwitchCount { get; set; }

        /// <summary>The 2N switches as configured in the web UI, for display — enabled, mode, and unlock duration.</summary>
        public IReadOnlyList<SwitchSetupInfo> ConfiguredSwitches { get; set; }

        /// <summary>How many digital inputs the 2N reports (0 means input open/close events can't be surfaced at all).</summary>
        public int InputCount { get; set; }

        /// <summary>A SIP account is registered — the Dial / Hangup actions need one to place a call.</summary>
        public bool SipRegistered { get; set; }

        /// <summary>A label for the registered SIP account, if there is one.</summary>
        public string SipAccountLabel { get; set; }
    }

    /// <summary>One row of the service matrix the report renders — what the driver needs and whether the account provides it.</summary>
    public sealed class ServiceGrant
    {
        /// <summary>Creates one row of the service matrix.</summary>
        public ServiceGrant(TwoNService service, bool required, bool available)
        {
            // Available stands for enabled and granted together; the evaluator reads it from the
            // probe's single per-service flag.
            Service = service;
            Required = required;
            Available = available;
        }

        /// <summary>The 2N service named.</summary>
        public TwoNService Service { get; }

        /// <summary>True when the driver's control path draws on this service.</summary>
        public bool Required { get; }

        /// <summary>True when the configured account both ENABLES and GRANTS this service in the 2N web UI.</summary>
        public bool Available { get; }
    }

    /// <summary>One configured 2N switch / relay port and how the driver sees it.</summary>
    public sealed class SwitchSetupInfo
    {
        /// <summary>Creates the description of one configured switch.</summary>
        public SwitchSetupInfo(int number, bool enabled, string mode, long onDurationSeconds, bool? active)
        {
            // Mode stays raw text here; SwitchConfig.ParseMode is what maps it to SwitchMode.
            Number = number;
            Enabled = enabled;
            Mode = mode;
            OnDurationSeconds = onDurationSeconds;
            Active = active;
        }

        /// <summary>The 2N switch port number (driver switch/relay index).</summary>
        public int Number { get; }

        /// <summary>Whether the port is configured enabled — the driver drives ONLY enabled ports.</summary>
        public bool Enabled { get; }

        /// <summary>Configured type — <c>monostable</c> (timed unlock) or <c>bistable</c> (latched) per the 2N web-UI field.</summary>
        public string Mode { get; }

        /// <summary>Unlock duration in seconds.</summary>
        public long OnDurationSeconds { get; }

        /// <summary>Current live state if the device reported it, else null.</summary>
        public bool? Active { get; }
    }

    /// <summary>The outcome of one named check.</summary>
    public enum CheckStatus
    {
        /// <summary>The check passed.</summary>
        Pass,
        /// <summary>A non-blocking caveat.</summary>
        Warn,
        /// <summary>The check failed — blocks what depends on it.</summary>
        Fail,
        /// <summary>Not run because an earlier check already failed.</summary>
        Skip,
    }

    /// <summary>The ordered checks the evaluator walks. Stable so the UI can map status → row.</summary>
    public enum CheckId
    {
        /// <summary>The 2N answered a TCP connect — nothing else is provable without a route.</summary>
        Network,
        /// <summary>The 2N's HTTP API answered at all (what the control channel posts to).</summary>
        HttpApi,
        /// <summary>The configured credentials validate — auth precedes identity.</summary>
        Credentials,
        /// <summary>The configured account is SERVICE-GRANTED (enable isn't grant) and the licence is active.</summary>
        Services,
        /// <summary>Switch / relay control works — at least one switch enabled.</summary>
        Switches,
        /// <summary>Digital inputs arrive (input open/close are monitored from the 2N event log).</summary>
        Inputs,
        /// <summary>A SIP account is registered so call control can dial/hangup (optional for a switch/input-only door station).</summary>
        Sip,
    }
}
