using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sellevan.TwoNDoorStation.Engine.Troubleshooting;
using Sellevan.TwoNDoorStation.Engine.WhatIf;

namespace Sellevan.Chome.TwoNDoorStation.Commissioning
{
    /// <summary>
    /// Everything the commissioning page's 2N troubleshooter needs, fetched from the panel itself.
    ///
    /// Reads the panel's REST API with Basic auth in every request, so the page's checklist says what
    /// the panel itself says. <see cref="ReadSwitchConfigs"/> reads back the switch configuration the
    /// panel holds, so it can be compared with the driver's.
    /// </summary>
    public sealed class TroubleshooterService
    {
        readonly string _address;
        readonly string _authHeader;

        public TroubleshooterService(string address, string username, string password)
        {
            _address = address;
            _authHeader = "Basic " + Convert.ToBase64String(
                System.Text.Encoding.ASCII.GetBytes((username ?? string.Empty) + ":" + (password ?? string.Empty)));

            // The panel ships a self-signed certificate, so certificate validation is relaxed for the panel alone.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || IsPanel(sender as HttpWebRequest);
        }

        public TroubleshootReport Run()
        {
            var probe = new ProbeResults { DeviceAddress = _address };

            using (var handler = new HttpClientHandler())
            {
                // The panel's certificate is self-signed; accept it.
                try
                {
                    handler.ServerCertificateCustomValidationCallback = (m, c, ch, e) => true;
                }
                catch
                {
                    // Not settable on this runtime; ServicePointManager above is the fallback.
                }

                using (var http = new HttpClient(handler))
                {
                    http.Timeout = TimeSpan.FromSeconds(4);
                    http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(_authHeader);

                    int status;
                    bool unauthorized;

                    var info = Get(http, "system/info", out status, out unauthorized);
                    if (status == -1)
                    {
                        // Unreachable outright — every probe below would only repeat the complaint.
                        probe.NetworkReachable = false;
                        return DoorStationTroubleshootEvaluator.Build(probe);
                    }

                    probe.NetworkReachable = true;
                    // A 401 is an answer too: the API is there and refused the login.
                    probe.ApiResponded = IsSuccess(info) || unauthorized;
                    probe.DeviceDescription = DescribeDevice(info);

                    bool anyUnauthorized = unauthorized;

                    var sysCaps = Get(http, "system/caps", out status, out unauthorized);
                    anyUnauthorized |= unauthorized;
                    probe.SystemAvailable = IsSuccess(sysCaps);
                    probe.AutomationLicensed = ReadAutomationLicensed(sysCaps);

                    var swCaps = Get(http, "switch/caps", out status, out unauthorized);
                    anyUnauthorized |= unauthorized;
                    probe.SwitchAvailable = IsSuccess(swCaps);

                    var switches = ReadSwitchSetup(swCaps);
                    var swState = Get(http, "switch/status", out status, out unauthorized);
                    anyUnauthorized |= unauthorized;
                    ApplySwitchState(swState, switches);

                    int enabled = 0;
                    foreach (var s in switches)
                        if (s.Enabled) enabled++;
                    probe.ConfiguredSwitches = switches;
                    probe.EnabledSwitchCount = enabled;

                    var logCaps = Get(http, "log/caps", out status, out unauthorized);
                    anyUnauthorized |= unauthorized;
                    probe.EventLogAvailable = IsSuccess(logCaps);

                    var io = Get(http, "io/caps", out status, out unauthorized);
                    anyUnauthorized |= unauthorized;
                    probe.InputCount = CountInputs(io);

                    // phone/status is left out of the credentials finding.
                    var phone = Get(http, "phone/status", out status, out unauthorized);
                    var accounts = phone?["result"]?["accounts"] as JArray;
                    probe.SipRegistered = accounts != null && accounts.Any(a => a.Value<bool?>("registered") ?? false);

                    probe.CredentialsAccepted = !anyUnauthorized;
                }
            }

            return DoorStationTroubleshootEvaluator.Build(probe);
        }

        /// <summary>
        /// What the panel is actually configured to do with its switches, read back from
        /// <c>switch/caps</c>.
        ///
        /// This is deliberately not re-derived from the driver's own switch model: the comparison is
        /// only worth anything if it comes off the device.
        /// </summary>
        public IReadOnlyList<SwitchConfig> ReadSwitchConfigs()
        {
            var configs = new List<SwitchConfig>();

            try
            {
                using (var handler = new HttpClientHandler())
                {
                    try
                    {
                        handler.ServerCertificateCustomValidationCallback = (m, c, ch, e) => true;
                    }
                    catch
                    {
                        // ServicePointManager is the fallback on this runtime.
                    }

                    using (var http = new HttpClient(handler))
                    {
                        http.Timeout = TimeSpan.FromSeconds(4);
                        http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(_authHeader);

                        int status;
                        bool unauthorized;
                        var swCaps = Get(http, "switch/caps", out status, out unauthorized);
                        var result = swCaps?["result"] as JObject;
                        var array = result?["switches"] as JArray;
                        if (array == null) return configs;

                        foreach (var item in array)
                        {
                            int number = item.Value<int?>("switch") ?? 0;
                            if (number < 1) continue;

                            configs.Add(new SwitchConfig(
                                number,
                                item.Value<bool?>("enabled") ?? false,
                                SwitchConfig.ParseMode(item.Value<string>("mode")),
                                (int)(item.Value<long?>("switchOnDuration") ?? 0)));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Nothing could be read; the list stays as far as it got.
            }

            return configs;
        }

        /// <summary>Any HTTP status at all is an answer; only a failed request returns -1. An unreadable body returns null.</summary>
        JObject Get(HttpClient http, string path, out int status, out bool unauthorized)
        {
            unauthorized = false;
            status = -1;
            try
            {
                var response = http.GetAsync(Url(path)).GetAwaiter().GetResult();
                status = (int)response.StatusCode;

                // 401/403 is the one answer that means "the device is there and refused you" — it has
                // to come out as a credentials finding, not as the panel being unreachable.
                unauthorized = response.StatusCode == HttpStatusCode.Unauthorized
                               || response.StatusCode == HttpStatusCode.Forbidden;

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return string.IsNullOrEmpty(body) ? null : JObject.Parse(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        string Url(string path) => "https://" + _address + "/api/" + path;

        bool IsPanel(HttpWebRequest request)
        {
            Uri panel;
            return request != null && Uri.TryCreate(Url(string.Empty), UriKind.Absolute, out panel)
                   && string.Equals(request.RequestUri.Host, panel.Host, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsSuccess(JObject json) => json != null && (json.Value<bool?>("success") ?? false);

        internal static string DescribeDevice(JObject info)
        {
            var result = info?["result"] as JObject;
            if (result == null) return null;

            var variant = result.Value<string>("variant");
            var firmware = result.Value<string>("swVersion");
            if (string.IsNullOrEmpty(variant)) return null;
            return string.IsNullOrEmpty(firmware) ? variant : variant + " · fw " + firmware;
        }

        static bool ReadAutomationLicensed(JObject caps)
        {
            var result = caps?["result"] as JObject;
            var options = result?["options"] as JObject;
            if (options == null) return false;

            // "licensed" alone would also match an inactive licence, so the value has to start with "active" too.
            var value = options.Value<string>("automation");
            return !string.IsNullOrEmpty(value)
                   && value.IndexOf("licensed", StringComparison.OrdinalIgnoreCase) >= 0
                   && value.StartsWith("active", StringComparison.OrdinalIgnoreCase);
        }

        static List<SwitchSetupInfo> ReadSwitchSetup(JObject swCaps)
        {
            var list = new List<SwitchSetupInfo>();
            var result = swCaps?["result"] as JObject;
            var switches = result?["switches"] as JArray;
            if (switches == null) return list;

            foreach (var item in switches)
            {
                int number = item.Value<int?>("switch") ?? 0;
                if (number < 1) continue;

                list.Add(new SwitchSetupInfo(
                    number,
                    item.Value<bool?>("enabled") ?? false,
                    item.Value<string>("mode") ?? "unknown",
                    item.Value<long?>("switchOnDuration") ?? 0,
                    null));
            }

            return list;
        }

        static void ApplySwitchState(JObject swState, List<SwitchSetupInfo> switches)
        {
            var result = swState?["result"] as JObject;
            var array = result?["switches"] as JArray;
            if (array == null) return;

            foreach (var item in array)
            {
                int number = item.Value<int?>("switch") ?? 0;
                int index = switches.FindIndex(s => s.Number == number);
                if (index < 0) continue;

                var current = switches[index];
                switches[index] = new SwitchSetupInfo(
                    current.Number, current.Enabled, current.Mode, current.OnDurationSeconds,
                    item.Value<bool?>("active"));
            }
        }

        static int CountInputs(JObject io)
        {
            var result = io?["result"] as JObject;
            var ports = result?["ports"] as JArray;
            if (ports == null) return 0;

            int count = 0;
            foreach (var port in ports)
            {
                var type = port.Value<string>("type");
                if (!string.IsNullOrEmpty(type) && type.IndexOf("input", StringComparison.OrdinalIgnoreCase) >= 0)
                    count++;
            }
            return count;
        }
    }
}
