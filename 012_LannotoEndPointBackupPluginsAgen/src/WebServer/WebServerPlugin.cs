/*
 * Service-host plugin that starts and stops the agent's HTTPS web server. Init picks the agent
 * profile from the process arguments and, outside concurrent agent mode, sets up plugin tracing.
 * Start, also outside that mode, enforces TLS, installs a certificate for the configured port and
 * starts the OWIN app on every host name. Stop disposes the running server.
 */
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Providers.Certificate;
using Microsoft.Owin.Hosting;
using System;
using System.Reactive.Linq;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer
{
    public sealed class WebServerPlugin : MarshalByRefObject, IServicePlugin
    {
        public static CoreServiceClient CoreServiceClient;
        private static IDisposable webServer;
        private bool concurrentAgentMode;

        #region IServicePlugin

        public string GetPluginName()
        {
            return "Lannoto Endpoint Agent Web Server";
        }

        public bool Init(IServiceHost host)
        {
            concurrentAgentMode = Paths.SetAgentProfileNameAccordingToArgs();

            if (!concurrentAgentMode)
            {
                ConfigureCommonTracer();
            }

            return true;
        }

        public bool Start()
        {
            // In concurrent agent mode no web server starts, yet success is still reported to the
            // host.
            if (concurrentAgentMode)
            {
                return true;
            }

            try
            {
                // A TLS failure is only traced, and startup goes on.
                Utilities.EnforceTLS();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to enforce TLS 1.2", ex, (object)this, "Start");
            }

            var port = System.Configuration.ConfigurationManager.AppSettings["host_port"];
            // The certificate is installed for the port before WebApp.Start, so the HTTPS listener
            // has one when it opens; both read the host_port setting.
            CertificateTools.Install("lannoto-epb-agent", port, false);
            // The * host accepts every host name on the port; the returned handle is kept in a
            // static field so that Stop can dispose it.
            webServer = WebApp.Start<WebServerConfiguration>($"https://*:{System.Configuration.ConfigurationManager.AppSettings["host_port"]}");
            return true;
        }

        public void Stop()
        {
            webServer?.Dispose();
        }

        #endregion IServicePlugin
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not collected
        /// while the host holds a proxy to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support

        private static void ConfigureCommonTracer()
        {
            try
            {
                ServiceTracing.CreatePluginLog(Paths.GetLogDir(), nameof(WebServerPlugin));
                // Each trace source registered that carries the component name property is
                // configured as it registers.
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
