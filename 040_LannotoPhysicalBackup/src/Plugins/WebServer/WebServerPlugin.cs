/*
 * Hosts the web server as a service plugin. Init sets up tracing. Start enforces TLS 1.2, makes
 * sure a certificate is bound to the configured port and starts the OWIN app over HTTPS, and Stop
 * disposes the running server. The server handle is static, so Stop must follow Start and acts on
 * the handle stored by the latest Start.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reactive.Linq;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Providers.Certificate;
using Microsoft.Owin.Hosting;

namespace Lannoto.PhysicalBackup.Plugins.WebServer
{
    public sealed class WebServerPlugin : MarshalByRefObject, IServicePlugin, IDisposable
    {
        private static IDisposable webServer;

        #region IDisposable Support

        private bool disposedValue;

        #endregion

        public string GetPluginName()
        {
            return "WebServer Plugin";
        }

        public bool Init(IServiceHost host)
        {
            ConfigureCommonTracer();
            return true;
        }

        public bool Start()
        {
            #region Enforce TLS 1.2

            // A TLS failure is traced and startup continues.
            try
            {
                Utilities.EnforceTLS();
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to enforce TLS 1.2", ex, this, "Start");
            }

            #endregion

            #region Add SSL binding

            // host_port is read here and again for the listen URL, so both use the same setting.
            var port = ConfigurationManager.AppSettings["host_port"];

            // A certificate is installed only when the port has no SSL binding yet, so restarts
            // reuse an existing binding.
            if (!CertificateTools.HasSslBind(port))
            {
                CertificateTools.Install(port, "lannoto-apb");
            }

            #endregion

            // The '*' host makes the listener accept any host name on that port.
            webServer = WebApp.Start<WebServerConfiguration>($"https://*:{ConfigurationManager.AppSettings["host_port"]}");

            return true;
        }

        public void Stop()
        {
            webServer.Dispose();
        }

        #region IDisposable Support

        /// <summary>
        /// A null lease keeps the remoting proxy to this plugin from expiring for as long as its
        /// AppDomain lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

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
        #endregion

        private static void ConfigureCommonTracer()
        {
            // Any failure during tracing setup is swallowed, so Init still reports success.
            try
            {
                // Logs go to the console and to WebServerPlugin.log in the shared log directory.
                // Sources registered later that carry the component-name property are configured
                // as they appear.
                var logFileName = $"{"WebServerPlugin"}.log";
                var txtObs = new TextWriterObserver(Path.Combine(Paths.GetLogDir(), logFileName));
                DefaultSources.Main.TraceItems.Subscribe(DefaultObservers.Console);
                DefaultSources.Main.TraceItems.Subscribe(txtObs);
                ServiceTracing.LogSystemInfoDefaultTracer("WebServerPlugin");
                TraceSourceManager.Instance.OnRegisterSource.Where(source => source.HasProperties && source.Properties.ContainsKey(ServiceTracing.componentNameKey)).Subscribe(source =>
                {
                    ServiceTracing.Configure(source);
                });
            }
            catch
            {
                // just ignore all
            }
        }
    }
}
