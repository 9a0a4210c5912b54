/*
 * A local HTTP server for tests. The constructor takes a free loopback port, starts an
 * HttpListener on it and sets the process-wide ApiBaseUrl app setting to that address. Serve
 * handles one request at a time, records each one in Calls before its handler runs, and answers
 * from the route table filled by On. Dispose blanks ApiBaseUrl and closes the listener, which ends
 * the Serve loop. Because the setting is shared by the whole process, the most recently
 * constructed FakeBackend is the one the program talks to.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Lanratra.VPN.Tests
{
    /// <summary>Tests that share the program's static session and backend run one at a time.</summary>
    [CollectionDefinition("Backend", DisableParallelization = true)]
    public class BackendCollection { }

    /// <summary>
    /// The backend on 127.0.0.1: ApiBaseUrl points the program at it. Each request is answered
    /// by the handler for "METHOD /path" (the path under /api, without the query), else 404.
    /// </summary>
    public sealed class FakeBackend : IDisposable
    {
        public sealed class Call
        {
            /// <summary>
            /// The fields of one recorded request. Path has the /api prefix removed, and Query
            /// keeps its leading "?".
            /// </summary>
            public string Method, Path, Query, Body, Authorization;
        }

        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are compared ignoring case, so "get /auth/me" also matches a GET to /auth/me.
        /// </summary>
        private readonly Dictionary<string, Func<Call, (int Status, string Body)>> _routes =
            new Dictionary<string, Func<Call, (int, string)>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Call> Calls = new List<Call>();

        public FakeBackend()
        {
            // Binding to port 0 lets the operating system pick a free port. That port is then
            // released so HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(root + "/");
            _listener.Start();
            ConfigurationManager.AppSettings.Set("ApiBaseUrl", root);
            Task.Run(Serve);
        }

        /// <summary>
        /// Registering the same route again replaces its handler. The method returns this so calls
        /// can be chained.
        /// </summary>
        public FakeBackend On(string route, Func<Call, (int, string)> handler)
        {
            lock (_routes) _routes[route] = handler;
            return this;
        }

        public FakeBackend On(string route, int status, string body) => On(route, _ => (status, body));

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }

                var request = context.Request;
                // /api/auth/me is recorded as /auth/me, and a path without the prefix is kept
                // whole.
                var call = new Call
                {
                    Method = request.HttpMethod,
                    Path = request.Url.AbsolutePath.StartsWith("/api") ? request.Url.AbsolutePath.Substring(4) : request.Url.AbsolutePath,
                    Query = request.Url.Query,
                    Body = new StreamReader(request.InputStream).ReadToEnd(),
                    Authorization = request.Headers["Authorization"],
                };
                Func<Call, (int, string)> handler;
                lock (Calls) Calls.Add(call);
                // The key is the method and path only, so the query string never picks the
                // handler.
                lock (_routes) _routes.TryGetValue(call.Method + " " + call.Path, out handler);
                // An unregistered route gets a 404 whose JSON body has success set to false.
                var (status, body) = handler != null ? handler(call) : (404, "{\"success\":false}");
                // A null body from a handler is sent as an empty response.
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Blanked so that later code no longer points at this closed port.
            ConfigurationManager.AppSettings.Set("ApiBaseUrl", "");
            _listener.Close();
        }
    }
}
