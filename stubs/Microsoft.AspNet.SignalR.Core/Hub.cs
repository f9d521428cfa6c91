// Stands in for Microsoft.AspNet.SignalR.Core: hubs that broadcast to browsers. The transport is a plain server-sent event stream, not the SignalR wire protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class Cookie
    {
        public Cookie(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public interface INameValueCollection
    {
        /// <summary>
        /// Null when the name is absent.
        /// </summary>
        IEnumerable<string> GetValues(string key);
    }

    public interface IRequest
    {
        INameValueCollection Headers { get; }
        IDictionary<string, Cookie> Cookies { get; }
    }

    public class HubCallerContext
    {
        /// <summary>
        /// The stand-in's hubs address no single connection, so the connection id is not kept.
        /// </summary>
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
        }

        public IRequest Request { get; }
        public IDictionary<string, Cookie> RequestCookies => Request.Cookies;
    }

    /// <summary>
    /// A hub instance serves one call: a client connecting (OnConnected; as in SignalR, throwing
    /// there does not refuse the connection, the hub's IAuthorizeHubConnection attributes do) or
    /// invoking one of its public methods.
    /// </summary>
    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected() => Task.FromResult(0);

        public void Dispose()
        {
        }
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new HubConnections();
    }

    /// <summary>
    /// The open event streams of every hub; a broadcast writes one "data:" event with
    /// {"H": hub, "M": method, "A": [arguments]} to each stream of the hub.
    /// </summary>
    internal sealed class HubConnections : IConnectionManager
    {
        internal static readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, BlockingCollection<string>>> Streams =
            new ConcurrentDictionary<string, ConcurrentDictionary<Guid, BlockingCollection<string>>>(StringComparer.OrdinalIgnoreCase);

        public IHubContext GetHubContext<T>() where T : Hub => new HubContext(HubName(typeof(T)));

        internal static string HubName(Type hubType) => hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;

        internal static ConcurrentDictionary<Guid, BlockingCollection<string>> Of(string hub) =>
            Streams.GetOrAdd(hub, _ => new ConcurrentDictionary<Guid, BlockingCollection<string>>());

        sealed class HubContext : IHubContext
        {
            public HubContext(string hub)
            {
                Clients = new ConnectionContext(new AllClients(hub));
            }

            public IHubConnectionContext<dynamic> Clients { get; }
        }

        sealed class ConnectionContext : IHubConnectionContext<object>
        {
            public ConnectionContext(object all)
            {
                All = all;
            }

            public object All { get; }
        }
    }

    public sealed class AllClients : IClientProxy
    {
        readonly string hub;

        internal AllClients(string hub)
        {
            this.hub = hub;
        }

        public Task Invoke(string method, params object[] args)
        {
            string message = JsonConvert.SerializeObject(new { H = hub, M = method, A = args });
            foreach (var stream in HubConnections.Of(hub).Values)
            {
                stream.TryAdd(message);
            }
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    /// <summary>
    /// Implemented by an attribute on a hub: a false answer refuses the caller (401) before it is
    /// connected or calls a hub method.
    /// </summary>
    public interface IAuthorizeHubConnection
    {
        bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request);
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
        public Type HubType { get; set; }
    }

    public interface IClientProxy
    {
        Task Invoke(string method, params object[] args);
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class OwinExtensions
    {
        /// <summary>
        /// Serves the hubs under /signalr: "GET /signalr/connect?hub=NAME" opens an event stream
        /// (after the hub's IAuthorizeHubConnection attributes accept the caller, then runs
        /// OnConnected) and "POST /signalr/send?hub=NAME" with {"M": method, "A": [arguments]} calls
        /// a hub method (after those attributes and the hub's OnConnected accept the caller).
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                string path = (string)env["owin.RequestPath"];
                string method = (string)env["owin.RequestMethod"];
                string hubName = Query(env, "hub");
                Type hubType = hubName == null ? null : AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .FirstOrDefault(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract && HubConnections.HubName(t).Equals(hubName, StringComparison.OrdinalIgnoreCase));
                bool connect = path.Equals("/signalr/connect", StringComparison.OrdinalIgnoreCase) && method == "GET";
                bool send = path.Equals("/signalr/send", StringComparison.OrdinalIgnoreCase) && method == "POST";
                if (!(connect || send) || hubType == null)
                {
                    await next(env);
                    return;
                }

                var request = new OwinRequest(env);
                var descriptor = new HubDescriptor { Name = HubConnections.HubName(hubType), HubType = hubType };
                if (!hubType.GetCustomAttributes(true).OfType<IAuthorizeHubConnection>().All(a => a.AuthorizeHubConnection(descriptor, request)))
                {
                    env["owin.ResponseStatusCode"] = 401;
                    return;
                }

                var hub = (Hub)Activator.CreateInstance(hubType);
                hub.Context = new HubCallerContext(request, null);
                try
                {
                    await hub.OnConnected();
                    if (send)
                    {
                        JObject call = JObject.Parse(new StreamReader((Stream)env["owin.RequestBody"]).ReadToEnd());
                        MethodInfo target = hubType.GetMethod((string)call["M"], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        JToken[] args = ((JArray)call["A"] ?? new JArray()).ToArray();
                        object result = target.Invoke(hub, target.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                        if (result is Task task)
                        {
                            await task;
                        }
                        env["owin.ResponseStatusCode"] = 204;
                        return;
                    }
                }
                catch (Exception) when (send)
                {
                    env["owin.ResponseStatusCode"] = 403;
                    return;
                }
                catch (Exception)
                {
                    // As in SignalR, a hub that throws in OnConnected faults only that call: the
                    // connection is still made and receives the hub's broadcasts.
                }
                finally
                {
                    hub.Dispose();
                }

                var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                headers["Content-Type"] = new[] { "text/event-stream" };
                headers["Cache-Control"] = new[] { "no-cache" };
                var body = (Stream)env["owin.ResponseBody"];
                var messages = new BlockingCollection<string>();
                Guid id = Guid.NewGuid();
                var streams = HubConnections.Of(HubConnections.HubName(hubType));
                streams[id] = messages;
                try
                {
                    // A comment line first, so the headers reach the browser at once.
                    string text = ":\n\n";
                    while (true)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(text);
                        await body.WriteAsync(bytes, 0, bytes.Length);
                        await body.FlushAsync();
                        text = messages.TryTake(out string message, TimeSpan.FromSeconds(30)) ? "data: " + message + "\n\n" : ":\n\n";
                    }
                }
                catch (Exception)
                {
                    // The browser went away.
                }
                finally
                {
                    streams.TryRemove(id, out _);
                }
            }));
        }

        static string Query(IDictionary<string, object> env, string name)
        {
            foreach (string pair in ((string)env["owin.RequestQueryString"]).Split('&'))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0 && Uri.UnescapeDataString(pair.Substring(0, separator)).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(pair.Substring(separator + 1));
                }
            }
            return null;
        }

        static IDictionary<string, Cookie> Cookies(IDictionary<string, object> env)
        {
            var cookies = new Dictionary<string, Cookie>(StringComparer.OrdinalIgnoreCase);
            var headers = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
            if (headers.TryGetValue("Cookie", out string[] values))
            {
                foreach (string pair in values.SelectMany(v => v.Split(';')))
                {
                    int separator = pair.IndexOf('=');
                    if (separator > 0)
                    {
                        // Values are unescaped, as OWIN's request cookies are (the console's JWT
                        // cookie is sent URL-encoded).
                        string name = pair.Substring(0, separator).Trim();
                        cookies[name] = new Cookie(name, Uri.UnescapeDataString(pair.Substring(separator + 1).Trim()));
                    }
                }
            }
            return cookies;
        }

        sealed class OwinRequest : IRequest, INameValueCollection
        {
            readonly IDictionary<string, string[]> headers;

            public OwinRequest(IDictionary<string, object> env)
            {
                headers = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
                Cookies = OwinExtensions.Cookies(env);
            }

            public INameValueCollection Headers => this;

            public IDictionary<string, Cookie> Cookies { get; }

            public IEnumerable<string> GetValues(string key) => headers.TryGetValue(key, out string[] values) ? values : null;
        }
    }
}
