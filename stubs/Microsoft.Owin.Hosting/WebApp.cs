// Stands in for Microsoft.Owin.Hosting with Microsoft.Owin.Host.HttpListener: starts a startup class's OWIN pipeline on an HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>
    /// Imitates WebApp.Start over HttpListener: the startup's Configuration fills an AppBuilder,
    /// and Build wraps the registered steps around a 404 end. Each accepted request runs on its own
    /// task with a dictionary environment and a ResponseStream that sends status and headers on
    /// first write.
    /// </summary>
    public static class WebApp
    {
        /// <summary>
        /// Creates TStartup, calls its Configuration(IAppBuilder) and serves the pipeline at url
        /// ("https://*:4720" listens on every host name). Disposing the result stops the server.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            return new HttpListenerServer(url, builder.Build(), startup as IDisposable);
        }

        sealed class AppBuilder : IAppBuilder
        {
            readonly List<Func<AppFunc, AppFunc>> middleware = new List<Func<AppFunc, AppFunc>>();

            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Only the Func<AppFunc, AppFunc> form is taken here and args are ignored; the
                // real builder also accepts middleware types and instances with constructor
                // arguments, which fail this cast.
                this.middleware.Add((Func<AppFunc, AppFunc>)middleware);
                return this;
            }

            /// <summary>
            /// A request that no step answers gets 404.
            /// </summary>
            public AppFunc Build()
            {
                AppFunc app = env =>
                {
                    env["owin.ResponseStatusCode"] = 404;
                    return Task.FromResult(0);
                };
                for (int i = middleware.Count - 1; i >= 0; i--)
                {
                    app = middleware[i](app);
                }
                return app;
            }
        }

        sealed class HttpListenerServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly AppFunc app;
            readonly IDisposable startup;

            public HttpListenerServer(string url, AppFunc app, IDisposable startup)
            {
                this.app = app;
                this.startup = startup;
                listener.Prefixes.Add(url.Replace("://*", "://+").TrimEnd('/') + "/");
                listener.Start();
                Task.Run(AcceptLoop);
            }

            async Task AcceptLoop()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            }

            async Task Handle(HttpListenerContext context)
            {
                var request = context.Request;
                var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in request.Headers.AllKeys)
                {
                    requestHeaders[name] = request.Headers.GetValues(name);
                }
                // The environment has fewer keys than the real host's: owin.CallCancelled,
                // owin.RequestProtocol, owin.Version and server.OnSendingHeaders are absent, and
                // the path base is always empty.
                var env = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = request.Url.Scheme,
                    ["owin.RequestPathBase"] = string.Empty,
                    ["owin.RequestPath"] = Uri.UnescapeDataString(request.Url.AbsolutePath),
                    ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                    ["owin.RequestHeaders"] = requestHeaders,
                    ["owin.RequestBody"] = request.InputStream,
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseStatusCode"] = 200,
                    ["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString(),
                    ["server.IsLocal"] = request.IsLocal
                };
                var body = new ResponseStream(context.Response, env);
                env["owin.ResponseBody"] = body;
                try
                {
                    await app(env).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (!body.Started)
                    {
                        env["owin.ResponseStatusCode"] = 500;
                    }
                }
                try
                {
                    body.Start();
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client has gone.
                }
            }

            public void Dispose()
            {
                listener.Stop();
                listener.Close();
                startup?.Dispose();
            }
        }

        /// <summary>
        /// The response body: the first write (or flush) sends the status and headers that the
        /// pipeline set, so a step can stream its answer.
        /// </summary>
        sealed class ResponseStream : Stream
        {
            readonly HttpListenerResponse response;
            readonly IDictionary<string, object> env;

            public ResponseStream(HttpListenerResponse response, IDictionary<string, object> env)
            {
                this.response = response;
                this.env = env;
            }

            public bool Started { get; private set; }

            public void Start()
            {
                if (Started)
                {
                    return;
                }
                Started = true;
                response.StatusCode = (int)env["owin.ResponseStatusCode"];
                foreach (var header in (IDictionary<string, string[]>)env["owin.ResponseHeaders"])
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentLength64 = long.Parse(header.Value.First());
                    }
                    else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        response.ContentType = header.Value.First();
                    }
                    else
                    {
                        foreach (string value in header.Value)
                        {
                            response.Headers.Add(header.Key, value);
                        }
                    }
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Start();
                response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                Start();
                response.OutputStream.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
