/*
 * Checks that the metrics SDK sends a reported metric to a hub at the URL and key given in an
 * override file, and that it turns an error status into an exception. The test stands up an
 * HttpListener on a free loopback port and answers each SDK request by hand, one request at a
 * time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Metrics.Hub.Contracts.Services.Data;
using Metrics.Hub.Sdk;
using Metrics.Hub.Sdk.Contracts.Data.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Sdk.Tests
{
    public class MetricsHubTests
    {
        [Fact]
        public async Task ReportsAMetricToTheConfiguredHubAndFailsOnAnErrorStatus()
        {
            int port;
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so the
            // HttpListener below can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string workingFolder = Path.Combine(Path.GetTempPath(), "metrics-" + Guid.NewGuid());
            string overrideFolder = Path.Combine(workingFolder, "OverrideDirectory");
            Directory.CreateDirectory(overrideFolder);
            // The assertions below expect the SDK to read its hub URL and X-Api-Key value from
            // this JSON file under the working folder.
            File.WriteAllText(Path.Combine(overrideFolder, "ConfigurationOverrideFileName"),
                new JObject { ["MetricsHubPublicApiUrl"] = $"http://127.0.0.1:{port}", ["MetricsHubPublicApiPublicApiKey"] = "public-key" }.ToString());

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var api = MetricsHubSdk.GetInstance(new MetricsHubSdkSettings(workingFolder)).Metrics;

                // The call is started but not awaited, because its request only reaches the
                // listener once it is sent, and the SDK then waits for the response written below.
                var report = api.ReportMetricAsync(ProductType.VmBackup, "consumer-1", new { Jobs = 3 }, CancellationToken.None);
                var context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 200;
                context.Response.Close();
                // Awaited only after the 200 response is closed; it must finish without throwing.
                await report;

                Assert.Equal("PUT", context.Request.HttpMethod);
                Assert.Equal("/api/metrics/report-metric", context.Request.Url.AbsolutePath);
                Assert.Equal("public-key", context.Request.Headers["X-Api-Key"]);
                Assert.Contains("consumer-1", body);
                Assert.Contains("Jobs", body);

                var failing = api.ReportMetricAsync(ProductType.VmBackup, "consumer-2", 1, CancellationToken.None);
                context = await listener.GetContextAsync();
                context.Response.StatusCode = 404;
                context.Response.Close();
                // xUnit's ThrowsAsync needs exactly Exception, not a subclass. The message ends
                // with the HttpStatusCode name of the 404 answer.
                var error = await Assert.ThrowsAsync<Exception>(() => failing);
                Assert.Equal("GET_METRICS_001_SC_NotFound", error.Message);
            }
        }
    }
}
