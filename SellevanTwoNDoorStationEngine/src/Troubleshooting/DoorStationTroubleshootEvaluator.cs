namespace Sellevan.TwoNDoorStation.Engine.Troubleshooting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Turns the raw <see cref="ProbeResults"/> (gathered over the 2N HTTP API, READ-ONLY) into
    /// a plain pass/fail connection report, and names the single check things stop at.
    /// </summary>
    /// <remarks>
    /// Ordering is deliberate: each check is meaningless until the one before it passes, so a failure
    /// names a clear cause rather than a misleading effect. Once a check fails, the checks after it are
    /// reported as Skipped with that cause, not probed into noise.
    /// </remarks>
    public static class DoorStationTroubleshootEvaluator
    {
        // The diagnosis proceeds strictly in this ORDER and stops at the first FAIL - a cascade of downstream
        // noise would drown the one cause that matters.
        private static readonly CheckId[] Order =
        {
            CheckId.Network, CheckId.HttpApi, CheckId.Credentials, CheckId.Services, CheckId.Switches, CheckId.Inputs, CheckId.Sip,
        };

        private static string Name(CheckId id)
        {
            switch (id)
            {
                case CheckId.Network: return "Network reachability";
                case CheckId.HttpApi: return "2N HTTP API enabled";
                case CheckId.Credentials: return "API credentials";
                case CheckId.Services: return "API services & privileges";
                case CheckId.Switches: return "Switches (strikes / relays)";
                case CheckId.Inputs: return "Digital inputs";
                case CheckId.Sip: return "SIP call control";
                default: return id.ToString();
            }
        }

        /// <summary>Build the ordered pass/fail report. Fails closed: a precondition that can't be proven is a FAIL.</summary>
        public static TroubleshootReport Build(ProbeResults p)
        {
            // The report stays strictly ordered: each step appends at most one result, and an
            // early return hands the rest to Finish as Skip.
            if (p == null) throw new ArgumentNullException(nameof(p));

            var results = new List<CheckResult>();
            // Falls back to a generic name so the sentence reads naturally when the address is
            // null or empty.
            var target = string.IsNullOrEmpty(p.DeviceAddress) ? "the 2N" : p.DeviceAddress;

            // 1. Network — nothing else is provable without a route.
            if (!p.NetworkReachable)
            {
                results.Add(new CheckResult(CheckId.Network, Name(CheckId.Network), CheckStatus.Fail,
                    $"No route to {target}.",
                    fix: "Check the 2N's IP address, and that the processor and the 2N share a subnet / VLAN."));
                // failedAfter must be a member of Order; Finish skips every check after it, e.g.
                // failing Network adds six Skip rows.
                return Finish(results, p, failedAfter: CheckId.Network, because: "needs the 2N to be reachable");
            }
            results.Add(new CheckResult(CheckId.Network, Name(CheckId.Network), CheckStatus.Pass,
                $"Reachable — {target} answered."));

            // 2. The HTTP API itself.
            if (!p.ApiResponded)
            {
                results.Add(new CheckResult(CheckId.HttpApi, Name(CheckId.HttpApi), CheckStatus.Fail,
                    "The 2N is on the network but its HTTP API did not answer.",
                    fix: "Enable Services > HTTP API in the 2N web interface, then check the API is reachable over HTTPS."));
                return Finish(results, p, failedAfter: CheckId.HttpApi, because: "needs the HTTP API to answer");
            }
            // Description is appended only when present, giving "HTTP API answered." with none.
            results.Add(new CheckResult(CheckId.HttpApi, Name(CheckId.HttpApi), CheckStatus.Pass,
                "HTTP API answered" + (string.IsNullOrEmpty(p.DeviceDescription) ? "." : $" — {p.DeviceDescription}.")));

            // 3. Credentials — auth precedes identity (a wrong password looks like a SERVICE fault).
            if (!p.CredentialsAccepted)
            {
                results.Add(new CheckResult(CheckId.Credentials, Name(CheckId.Credentials), CheckStatus.Fail,
                    "The 2N rejected the configured username or password.",
                    fix: "Open the 2N web UI > Services > HTTP API > Account and confirm the username and password match the driver's " +
                         "settings, and that the account is enabled."));
                return Finish(results, p, failedAfter: CheckId.Credentials, because: "needs a working login first");
            }
            // Authentication disabled still passes; it is only noted, since any credential is
            // accepted.
            results.Add(new CheckResult(CheckId.Credentials, Name(CheckId.Credentials), CheckStatus.Pass,
                p.AuthenticationDisabled
                    ? "Accepted — but note this 2N's HTTP API has authentication disabled (any credential works)."
                    : "Authenticated with the configured account."));

            // 4. Services & privileges — enable is NOT grant.
            results.Add(BuildServices(p));

            // 5. Switches — what the driver actually drives (only switches whose Enabled is true).
            results.Add(BuildSwitches(p));

            // 6. Inputs — can the event log be read at all (what input events and status need).
            results.Add(BuildInputs(p));

            // 7. SIP — optional for a door station that only needs switches and inputs.
            results.Add(BuildSip(p));

            return Finish(results, p);
        }

        // The services the driver needs, and whether the account provides each.
        private static CheckResult BuildServices(ProbeResults p)
        {
            // All three services are required; a new optional service would need Required false to
            // keep it out of the missing list.
            var matrix = new List<ServiceGrant>
            {
                new ServiceGrant(TwoNService.System, required: true, available: p.SystemAvailable),
                new ServiceGrant(TwoNService.Switch, required: true, available: p.SwitchAvailable),
                new ServiceGrant(TwoNService.EventLog, required: true, available: p.EventLogAvailable),
            };
            // Order of missing names follows the matrix order, e.g. System and EventLog missing
            // gives "System, Event log".
            var missing = matrix.Where(m => m.Required && !m.Available).Select(m => m.Service).ToList();

            if (missing.Count > 0)
            {
                // No fallback serves the missing service - this is a hard FAIL, not a Warn.
                var names = string.Join(", ", missing.Select(ServiceLabel));
                return new CheckResult(CheckId.Services, Name(CheckId.Services), CheckStatus.Fail,
                    $"The account is not authorised for: {names}.",
                    fix: "In Services > HTTP API > Account, grant this account the missing service(s), then run again.",
                    serviceMatrix: matrix);
            }

            // Checked only after every service is granted, so a licence warning never hides a
            // missing grant.
            if (!p.AutomationLicensed)
            {
                return new CheckResult(CheckId.Services, Name(CheckId.Services), CheckStatus.Warn,
                    "All required services are authorised, but the 2N's Automation / Enhanced Integration licence is not active — some control calls may be refused.",
                    fix: "Install the Enhanced Integration licence on the 2N (My2N / licence key).", serviceMatrix: matrix);
            }
            return new CheckResult(CheckId.Services, Name(CheckId.Services), CheckStatus.Pass,
                "Every service the driver uses is enabled and authorised for this account.", serviceMatrix: matrix);
        }

        /// <summary>
        /// From here on checks do not stop the report; a blocked service fails here too instead of
        /// skipping it.
        /// </summary>
        private static CheckResult BuildSwitches(ProbeResults p)
        {
            if (!p.SwitchAvailable)
                return new CheckResult(CheckId.Switches, Name(CheckId.Switches), CheckStatus.Fail,
                    "Can't read the switch setup — the Switch service is blocked (see the services check above).");

            // A null switch list becomes empty so the detail and the Switches row never see null.
            var setup = p.ConfiguredSwitches ?? new List<SwitchSetupInfo>();
            // The count comes from EnabledSwitchCount, not the list, so the two may disagree; a
            // list with no enabled entries still passes if the count is positive.
            if (p.EnabledSwitchCount < 1)
                return new CheckResult(CheckId.Switches, Name(CheckId.Switches), CheckStatus.Fail,
                    "No enabled switch on the 2N — there is nothing for the driver to drive.",
                    fix: "Enable a switch under Hardware > Switches in the 2N web interface and wire the strike / relay to it.",
                    switches: setup);

            // Example: count 2 with switches 1 and 3 enabled gives "2 switches enabled: Switch 1
            // (monostable, 5s), Switch 3 (bistable, 0s)."
            var detail = p.EnabledSwitchCount + (p.EnabledSwitchCount == 1 ? " switch enabled" : " switches enabled") +
                         (setup.Count == 0 ? "." : ": " +
                             string.Join(", ", setup.Where(s => s.Enabled).Select(s => "Switch " + s.Number + " (" + s.Mode + ", " + s.OnDurationSeconds + "s)")) + ".");
            return new CheckResult(CheckId.Switches, Name(CheckId.Switches), CheckStatus.Pass, detail, switches: setup);
        }

        private static CheckResult BuildInputs(ProbeResults p)
        {
            if (!p.EventLogAvailable)
                return new CheckResult(CheckId.Inputs, Name(CheckId.Inputs), CheckStatus.Fail,
                    "Can't monitor inputs — the Event-log service is blocked (see the services check above).",
                    fix: "Grant this account the Event log / Logging service in Services > HTTP API > Account.");
            // Zero or negative inputs is only a Warn, since switches can still be driven.
            if (p.InputCount < 1)
                return new CheckResult(CheckId.Inputs, Name(CheckId.Inputs), CheckStatus.Warn, "No digital inputs are reported on this 2N — input events won't fire.");
            return new CheckResult(CheckId.Inputs, Name(CheckId.Inputs), CheckStatus.Pass,
                $"{p.InputCount} digital input{(p.InputCount == 1 ? "" : "s")} available; input open/close events are delivered via the event log.");
        }

        /// <summary>
        /// SIP never fails, so a missing account cannot break AllClear.
        /// </summary>
        private static CheckResult BuildSip(ProbeResults p)
        {
            if (p.SipRegistered)
                return new CheckResult(CheckId.Sip, Name(CheckId.Sip), CheckStatus.Pass,
                    "A SIP account is registered" + (string.IsNullOrEmpty(p.SipAccountLabel) ? "" : $" ({p.SipAccountLabel})") + " — Dial and Hangup can place and end calls.");
            return new CheckResult(CheckId.Sip, Name(CheckId.Sip), CheckStatus.Warn,
                "No SIP account is registered — the Dial / Hangup actions won't connect a call.",
                fix: "Configure and register a SIP account under Services > Phone (SIP) in the 2N web interface if you want call control; skip this if you only need switches and inputs.");
        }

        private static TroubleshootReport Finish(List<CheckResult> results, ProbeResults p, CheckId? failedAfter = null, string because = null)
        {
            // Array.IndexOf returns -1 for a value not in Order, which would start at 0 and
            // duplicate every check as Skip.
            if (failedAfter.HasValue)
                for (var i = Array.IndexOf(Order, failedAfter.Value) + 1; i < Order.Length; i++)
                {
                    var id = Order[i];
                    results.Add(new CheckResult(id, Name(id), CheckStatus.Skip, $"Skipped — {because}."));
                }

            // Skip and Warn are not counted, so one early failure gives FailureCount 1.
            var failures = results.Count(r => r.Status == CheckStatus.Fail);
            return new TroubleshootReport(results, failures, BuildReportText(results, p));
        }

        /// <summary>A plain-text report an operator can copy/paste into a support thread.</summary>
        private static string BuildReportText(IReadOnlyList<CheckResult> results, ProbeResults p)
        {
            var sb = new StringBuilder();
            sb.AppendLine("2N Doorstation — connection troubleshooter report");
            sb.AppendLine("Target : " + (string.IsNullOrEmpty(p.DeviceAddress) ? "(unknown)" : p.DeviceAddress) +
                          (string.IsNullOrEmpty(p.DeviceDescription) ? "" : $"  ({p.DeviceDescription})"));
            sb.AppendLine(new string('-', 60));
            foreach (var r in results)
            {
                // PadRight(6) aligns the status tags, e.g. "[PASS  ]" and "[SKIP  ]".
                sb.AppendLine($"[{r.Status.ToString().ToUpperInvariant().PadRight(6)}] {r.Name} — {r.Detail}");
                if (!string.IsNullOrEmpty(r.Fix)) sb.AppendLine("         fix: " + r.Fix);
            }
            // TrimEnd drops the final line break for a clean paste.
            return sb.ToString().TrimEnd();
        }

        private static string ServiceLabel(TwoNService service)
        {
            switch (service)
            {
                case TwoNService.System: return "System";
                case TwoNService.Switch: return "Switch";
                case TwoNService.EventLog: return "Event log";
                default: return service.ToString();
            }
        }
    }
}
