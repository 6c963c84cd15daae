/*
 * Registers the Commissioning page's JSON routes on a CwsController under one prefix and hands
 * each request to an ICommissioningHost. Every handler runs its work inside Guard, which turns a
 * thrown exception into a 500 reply. Every reply goes out through Respond as an object with a
 * status word and a data field. The two posting routes read the body with Deserialize and answer
 * 400 before touching the host when there is no body or the switch number is below 1.
 */
using System;
using Newtonsoft.Json;
using Sellevan.Chome.TwoNDoorStation.Commissioning;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Crestron.Cws;

namespace Sellevan.Chome.TwoNDoorStation.Cws
{
    /// <summary>
    /// HTTP endpoints the Commissioning page scripts against.
    /// </summary>
    public class CommissioningApi
    {
        readonly ICommissioningHost _host;

        /// <summary>
        /// The prefix is joined to each route name by plain concatenation, so it has to carry its
        /// own trailing separator; for example, "api/" gives "api/status".
        /// </summary>
        public CommissioningApi(CwsController controller, ICommissioningHost host, string routePrefix)
        {
            _host = host;

            controller.RegisterHandler(routePrefix + "version", HandleVersion);
            controller.RegisterHandler(routePrefix + "status", HandleStatus);
            controller.RegisterHandler(routePrefix + "event-log", HandleEventLog);
            controller.RegisterHandler(routePrefix + "troubleshoot", HandleTroubleshoot);
            controller.RegisterHandler(routePrefix + "predict-switch", HandlePredictSwitch);
            controller.RegisterHandler(routePrefix + "event-map", HandleEventMap);
            controller.RegisterHandler(routePrefix + "test-switch", HandleTestSwitch);
            controller.RegisterHandler(routePrefix + "test-dial", HandleTestDial);
            controller.RegisterHandler(routePrefix + "test-hangup", HandleTestHangup);
        }

        void HandleVersion(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // The driver version is wrapped as {"version": ...}, so it arrives inside the data
            // field.
            Guard(response, () => Respond(response, 200, ApiStatus.Success, new { version = _host.DriverVersion }));
        }

        void HandleStatus(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetStatus()));
        }

        void HandleEventLog(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetEventLog()));
        }

        void HandleTroubleshoot(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.RunTroubleshooter()));
        }

        void HandlePredictSwitch(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                var posted = Deserialize<PredictSwitchRequest>(request);
                // Deserialize gives null for an empty body, and a JSON object without SwitchNumber
                // leaves the int at 0, so both cases get the 400.
                if (posted == null || posted.SwitchNumber < 1)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs a switch number to predict.");
                    return;
                }

                Respond(response, 200, ApiStatus.Success, _host.PredictSwitch(posted.SwitchNumber));
            });
        }

        void HandleEventMap(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetEventMap()));
        }

        void HandleTestSwitch(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // Open defaults to false when the body leaves it out, so a body holding only a
                // switch number asks the host to TestSwitch(n, false).
                var posted = Deserialize<TestSwitchRequest>(request);
                if (posted == null || posted.SwitchNumber < 1)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs a switch number.");
                    return;
                }

                Respond(response, 200, ApiStatus.Success, _host.TestSwitch(posted.SwitchNumber, posted.Open));
            });
        }

        void HandleTestDial(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.TestDial()));
        }

        void HandleTestHangup(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.TestHangup()));
        }

        /// <summary>
        /// Every route answers in the same shape and says what went wrong, instead of letting an
        /// exception escape the handler.
        /// </summary>
        static void Guard(IHttpCwsResponse response, Action body)
        {
            // This catches exceptions from the host, from JSON parsing in Deserialize and from
            // Respond inside the body. An exception thrown by the Respond in the catch block is
            // not caught and leaves the handler.
            try
            {
                body();
            }
            catch (Exception ex)
            {
                // GetBaseException walks the InnerException chain, so the caller sees the
                // innermost cause's message rather than a wrapper's.
                Respond(response, 500, ApiStatus.Error, ex.GetBaseException().Message);
            }
        }

        static T Deserialize<T>(IHttpCwsRequest request) where T : class
        {
            var body = request.GetContents();
            // Malformed JSON makes JsonConvert throw rather than return null, so it reaches Guard
            // and comes back as a 500, not a 400.
            return string.IsNullOrEmpty(body) ? null : JsonConvert.DeserializeObject<T>(body);
        }

        static void Respond(IHttpCwsResponse response, int status, ApiStatus apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            // A rejected post produces, for example, {"status":"fail","data":"The request needs a
            // switch number."}.
            response.SetContent(JsonConvert.SerializeObject(new { status = StatusName(apiStatus), data = data }));
        }

        static string StatusName(ApiStatus status)
        {
            // Only Success and Fail get their own words; every other ApiStatus value, Error
            // included, is reported as "error".
            switch (status)
            {
                case ApiStatus.Success:
                    return "success";
                case ApiStatus.Fail:
                    return "fail";
                default:
                    return "error";
            }
        }
    }
}
