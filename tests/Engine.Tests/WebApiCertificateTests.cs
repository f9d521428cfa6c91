/*
 * Checks that after CertificateGenerator.ConfigureCertificate runs for a free port, an
 * HttpListener on that port answers HTTPS with a certificate whose subject is CN= followed by
 * GetDnsName of the internal Web API name. One request is served on a background task while a
 * client records the certificate it is shown. Cleanup closes the listener and deletes the per-port
 * certificate and key files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Lannoto.Base.Security;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine's Web API (AgentWorker) binds its certificate to the https port before it starts
    /// the listener; the listener then serves TLS with the engine's own certificate.
    /// </summary>
    public class WebApiCertificateTests
    {
        [Fact]
        public async Task HttpsPortServesTheWebApiCertificateOnceConfigured()
        {
            int port = FreePort();
            CertificateGenerator.ConfigureCertificate(port.ToString(), CertificateGenerator.Names.InternalWebApiCommunication);
            var listener = new HttpListener();
            listener.Prefixes.Add($"https://+:{port}/");
            listener.Start();
            try
            {
                // GetContext blocks until a request arrives, so the single request is served on
                // another task.
                var serve = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes("engine");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                X509Certificate2 served = null;
                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    {
                        // Records the presented certificate and accepts it whatever the chain
                        // errors, because the test checks only its subject.
                        served = new X509Certificate2(certificate);
                        return true;
                    }
                };
                using (var client = new HttpClient(handler))
                {
                    // Mono's listener now and then resets the first TLS handshake on a new port.
                    for (int attempt = 1; ; attempt++)
                    {
                        // Three tries at most: the filter lets the first two HttpRequestExceptions
                        // wait 200 ms and loop, and the third fails the test.
                        try
                        {
                            Assert.Equal("engine", await client.GetStringAsync($"https://127.0.0.1:{port}/"));
                            break;
                        }
                        catch (HttpRequestException) when (attempt < 3)
                        {
                            await Task.Delay(200);
                        }
                    }
                }
                await serve;
                Assert.Equal("CN=" + CertificateGenerator.GetDnsName(CertificateGenerator.Names.InternalWebApiCommunication), served.Subject);
            }
            finally
            {
                listener.Close();
                // Mono's HttpListener reads an https port's certificate and key from port.cer and
                // port.pvk in this folder.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
                File.Delete(Path.Combine(folder, port + ".cer"));
                File.Delete(Path.Combine(folder, port + ".pvk"));
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is known to be free only at the moment
            // the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
