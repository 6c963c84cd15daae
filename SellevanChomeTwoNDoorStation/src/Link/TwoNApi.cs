using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Sellevan.Chome.TwoNDoorStation.Link
{
    /// <summary>
    /// The 2N's HTTP API as the driver's live link and commands use it: one client per address and
    /// account, Basic auth, the panel's self-signed certificate accepted.
    /// </summary>
    public sealed class TwoNApi : IDisposable
    {
        readonly HttpClient _http;
        readonly string _baseUrl;

        public TwoNApi(string address, string username, string password, TimeSpan timeout)
        {
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            _http = new HttpClient(handler) { Timeout = timeout };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes((username ?? string.Empty) + ":" + (password ?? string.Empty))));
            _baseUrl = "https://" + address + "/api/";
        }

        /// <summary>The result of a call the 2N took; otherwise throws with what the 2N answered.</summary>
        public JObject Get(string path, string query = null)
        {
            var response = _http.GetAsync(_baseUrl + path + (query == null ? "" : "?" + query)).GetAwaiter().GetResult();
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("The 2N refused the username or password.");

            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var json = JObject.Parse(body);
            if (!(json.Value<bool?>("success") ?? false))
                throw new InvalidOperationException("The 2N refused " + path + ": "
                    + (json["error"]?.Value<string>("description") ?? "HTTP " + (int)response.StatusCode));
            return json["result"] as JObject ?? new JObject();
        }

        public void Dispose() => _http.Dispose();
    }
}
