using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Lannoto.EndPointBackup.Contracts.Data.Manager;
using Lannoto.EndPointBackup.JsonWebToken;
using Lannoto.EndPointBackup.Plugins.Agent.Helpers;
using Lannoto.EndPointBackup.Plugins.Agent.WebServer;
using Lannoto.EndPointBackup.Providers.Agent.CoreService;
using Lannoto.EndPointBackup.Providers.Security;
using Microsoft.Owin.Hosting;
using Xunit;
using AgentPlugin = Lannoto.EndPointBackup.Plugins.Agent.Main.MainPlugin;

namespace EndPointBackup.Tests
{
    /// <summary>
    /// The agent's web console as its web server plugin serves it (WebServerConfiguration, on http
    /// here), subscribed to the agent's core service.
    /// </summary>
    public class AgentConsoleTests
    {
        [Fact]
        public async Task ASignedInConsoleReceivesTheCoreServicesEventsOnTheSignalerHub()
        {
            // The agent's core service, which the console's container subscribes to (MainPlugin.Start).
            typeof(AgentPlugin).GetMethod("StartWcfServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new AgentPlugin(), null);
            try
            {
                using (WebApp.Start<WebServerConfiguration>("http://127.0.0.1:35595"))
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    // The cookie and header as AccessController.SignIn hands them to the browser.
                    string xsrf = Guid.NewGuid().ToString();
                    string jwt = new TokenProvider(new CryptographyProvider(), ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"], ConfigurationManager.AppSettings["JsonWebTokenHashingKey"])
                        .EncodeJsonWebToken(Guid.NewGuid().ToString(), string.Empty, xsrf, out _);
                    var connect = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:35595/signalr/connect?hub=Signaler");
                    connect.Headers.Add("Cookie", CookieHelper.CreateCookie("JWT", jwt, false).Cookies[0].ToString());
                    connect.Headers.Add("X-XSRF", xsrf);

                    HttpResponseMessage stream = await client.SendAsync(connect, HttpCompletionOption.ResponseHeadersRead);
                    Assert.Equal(200, (int)stream.StatusCode);

                    // The agent's connection state, as its controller raises it.
                    CoreServiceProviderAgent.EpmConnectionStateEvent(null, new EpmConnectionState { EpmConnectionStatus = EpmConnectionStatus.Connected });
                    var events = new StreamReader(await stream.Content.ReadAsStreamAsync());
                    string line;
                    while ((line = await events.ReadLineAsync()) != null && !line.StartsWith("data:"))
                    {
                    }

                    Assert.Contains("\"M\":\"EpmConnectionState\"", line);
                    Assert.Contains("epmConnectionStatus", line);
                }
            }
            finally
            {
                ((ServiceHost)typeof(AgentPlugin).GetField("serviceHost", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Abort();
            }
        }

        [Fact]
        public async Task AConsoleWithoutTheJwtCookieReceivesNoEventsFromTheSignalerHub()
        {
            using (WebApp.Start<WebServerConfiguration>("http://127.0.0.1:35596"))
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                HttpResponseMessage stream = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:35596/signalr/connect?hub=Signaler"), HttpCompletionOption.ResponseHeadersRead);

                new Signaler(null).OnEpmConnectionStateUpdate(new EpmConnectionState { EpmConnectionStatus = EpmConnectionStatus.Connected });
                var events = new StreamReader(await stream.Content.ReadAsStreamAsync());
                string line;
                while ((line = await events.ReadLineAsync()) != null && !line.StartsWith("data:"))
                {
                }

                Assert.Null(line);
            }
        }

        [Fact]
        public async Task AnApiPreflightFromAConfiguredOriginIsAnsweredWithTheCorsHeaders()
        {
            using (WebApp.Start<WebServerConfiguration>("http://127.0.0.1:35597"))
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var preflight = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:35597/api/access/signin");
                preflight.Headers.Add("Origin", "http://console.test");
                preflight.Headers.Add("Access-Control-Request-Method", "POST");

                HttpResponseMessage response = await client.SendAsync(preflight);
                Assert.Equal(200, (int)response.StatusCode);
                Assert.Equal("http://console.test", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
            }
        }
    }
}
