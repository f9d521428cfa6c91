using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.Agent.Startup;
using Lannoto.Services.Agent.Worker;
using Newtonsoft.Json.Linq;
using Topshelf;

namespace Engine.Tests
{
    /// <summary>
    /// The engine as its program builds it (289's AgentServiceControl.ConstructAgent, which ends in
    /// AgentWorker.Register: the Web API on https port 36110 with 221's controllers and their
    /// dependencies), on the machine's engine profile. The engine's other services (custom-auth,
    /// forwarder, schedulers) are not started. A session is stored as AttemptConnect stores one
    /// after a sign-in, so no machine account is used.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        private readonly AgentTraceManager traceManager;
        private readonly ServiceControl agent;
        private readonly HttpClient client;

        public EngineFixture()
        {
            var brand = new ProductBrandManager("");
            var profile = new ProfileFolderProvider(brand, null);
            traceManager = new AgentTraceManager(profile);
            agent = (ServiceControl)typeof(AgentServiceControl).GetMethod("ConstructAgent", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new AgentServiceControl(), new object[] { brand, profile, traceManager });

            string token = SessionToken = Guid.NewGuid().ToString();
            WebServerConfiguration.container.Resolve<ISessionProvider>().AddSessionToken(new ServiceSessionData
            {
                SessionToken = token, IpAddress = "127.0.0.1", Username = "engine-tests",
                SessionType = ServiceSessionType.ManagementConsole, LastContactTime = DateTime.Now
            });
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true, UseCookies = false };
            client = new HttpClient(handler) { BaseAddress = new Uri("https://127.0.0.1:36110/api/") };
            client.DefaultRequestHeaders.Add("Cookie", "JWT=" + token);
        }

        /// <summary>The session the calls carry (as the REST routes also name it in their path).</summary>
        public string SessionToken { get; }

        /// <summary>GET when body is null, else POST of the JSON body; the engine's answer.</summary>
        public JObject Call(string path, string body = null)
        {
            // Mono's listener now and then resets the first TLS handshake on a port.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    var response = body == null
                        ? client.GetAsync(path).Result
                        : client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
                    return JObject.Parse(response.Content.ReadAsStringAsync().Result);
                }
                catch (AggregateException) when (attempt < 3)
                {
                    Task.Delay(200).Wait();
                }
            }
        }

        /// <summary>Calls and checks Success; Data is returned parsed.</summary>
        public JToken Data(string path, string body = null)
        {
            var answer = Call(path, body);
            if (!(bool)answer["Success"])
                throw new Xunit.Sdk.XunitException(path + ": " + answer);
            string data = (string)answer["Data"];
            return string.IsNullOrEmpty(data) || (data[0] != '[' && data[0] != '{') ? JValue.CreateString(data) : JToken.Parse(data);
        }

        public void Dispose()
        {
            client.Dispose();
            agent.Stop(null);
            SblStoreHelper.ReleaseInception();
            SblServerHelper.ReleaseInception();
            traceManager.Dispose();
        }
    }
}
