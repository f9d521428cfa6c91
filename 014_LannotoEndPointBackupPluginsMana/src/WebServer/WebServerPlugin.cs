/*
 * Hosts the manager's web server as a service plugin. Init sets the profile and the plugin's
 * tracing, Start turns on TLS and installs a certificate for the configured port before starting a
 * self-hosted HTTPS listener built by WebServerConfiguration, and Stop disposes that listener. The
 * listener handle is static, so it is shared by every instance, and Stop expects Start to have
 * run.
 */
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.EndPointBackup.Providers.Certificate;
using Lannoto.EndPointBackup.Common;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Microsoft.Owin.Hosting;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer
{
    public sealed class WebServerPlugin : MarshalByRefObject, IServicePlugin, IDisposable
    {
        private bool disposedValue = false;
        private static IDisposable webServer;

        public string GetPluginName()
        {
            return "Lannoto Endpoint Manager Web Server";
        }

        public bool Init(IServiceHost host)
        {
            Paths.SetProfileName(Paths.ProfileNames._4720);

            ConfigureCommonTracer();
            
            return true;
        }

        public bool Start()
        {
            try
            {
                // If TLS cannot be enforced, the error is only traced and the server still starts.
                Utilities.EnforceTLS();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to enforce TLS 1.2", ex, this, nameof(this.Start));
            }
            var port = ConfigurationManager.AppSettings["host_port"];

            CertificateTools.Install("lannoto-epb-manager", port, false);

            webServer = WebApp.Start<WebServerConfiguration>("https://*:" + ConfigurationManager.AppSettings["host_port"]);
            return true;
        }

        public void Stop()
        {
            webServer.Dispose();
        }

        public override object InitializeLifetimeService()
        {
            // Returning null gives this remoted object an unlimited lifetime, so the host's proxy
            // to it does not expire while the service runs.
            return null;
        }

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the flag is set; the web server is released by Stop, not here.
                disposedValue = true;
                //nothing to do here
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private static void ConfigureCommonTracer()
        {
            try
            {
                var file = $"{nameof(WebServerPlugin)}.log";

                ServiceTracing.CreatePluginLog(Path.Combine(Paths.GetLogDir(), file), nameof(WebServerPlugin));
                // Only trace sources registered with a component name property are configured,
                // including those registered after this call.
                TraceSourceManager.Instance.OnRegisterSource.Where(source =>
                    source.HasProperties && source.Properties.ContainsKey(ServiceTracing.componentNameKey)).Subscribe(source =>
                    {
                        ServiceTracing.Configure(source);
                    });
            }
            catch
            {
            }
        }
    }
}
