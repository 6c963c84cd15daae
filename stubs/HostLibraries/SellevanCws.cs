// Replacement for the maker's web-scripting library (Sellevan.Cws, Sellevan.Crestron.Cws): serves
// the registered routes over HTTP on 127.0.0.1 with HttpListener. The port comes from the CWS_PORT
// environment variable (default 50080). Like the processor's one web server, every controller in
// the process shares one listener: http://127.0.0.1:PORT/ROUTE.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Cws
{
    public enum ApiStatus
    {
        Success,
        Fail,
        Error,
    }
}

namespace Sellevan.Cws.Interfaces
{
    public interface IHttpCwsRequest
    {
        string GetContents();
    }

    public interface IHttpCwsResponse
    {
        void SetStatusCode(int status);
        void SetContentType(string contentType);
        void SetContent(string content);
    }
}

namespace Sellevan.Crestron.Cws
{
    public class CwsController
    {
        static readonly object StartLock = new object();
        static readonly ConcurrentDictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>> Routes =
            new ConcurrentDictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>>(StringComparer.OrdinalIgnoreCase);
        static HttpListener _listener;

        public CwsController()
        {
            lock (StartLock)
            {
                if (_listener != null) return;
                var port = Environment.GetEnvironmentVariable("CWS_PORT");
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://127.0.0.1:" + (string.IsNullOrEmpty(port) ? "50080" : port) + "/");
                _listener.Start();
                _listener.BeginGetContext(OnContext, null);
            }
        }

        /// <summary>A later registration of the same route replaces the earlier one.</summary>
        public void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            Routes[route.Trim('/')] = handler;
        }

        static void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
            }
            finally
            {
                _listener.BeginGetContext(OnContext, null);
            }

            var exchange = new Exchange(context);
            Action<IHttpCwsRequest, IHttpCwsResponse> handler;
            if (Routes.TryGetValue(context.Request.Url.AbsolutePath.Trim('/'), out handler))
                handler(exchange, exchange);
            else
                exchange.SetStatusCode(404);
            exchange.Send();
        }

        sealed class Exchange : IHttpCwsRequest, IHttpCwsResponse
        {
            readonly HttpListenerContext _context;
            string _content = string.Empty;

            public Exchange(HttpListenerContext context)
            {
                _context = context;
            }

            public string GetContents()
            {
                using (var reader = new StreamReader(_context.Request.InputStream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }

            public void SetStatusCode(int status) => _context.Response.StatusCode = status;

            public void SetContentType(string contentType) => _context.Response.ContentType = contentType;

            public void SetContent(string content) => _content = content ?? string.Empty;

            public void Send()
            {
                var bytes = Encoding.UTF8.GetBytes(_content);
                _context.Response.ContentLength64 = bytes.Length;
                _context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                _context.Response.Close();
            }
        }
    }
}
