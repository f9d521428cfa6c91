using Lannoto.Base.Security;
using Lannoto.Common.Tracing;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiLocal;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Providers.TracingLogProvider;
using System;
using System.Configuration;
using System.Threading;
using Topshelf;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Services.OffsiteServer.UserInterface
{
    public class Service : ServiceControl
    {
        private readonly AosTraceManager traceManager;
        private System.ServiceModel.ServiceHost uiServiceHost;

        public Service(AosTraceManager traceManager)
        {
            this.traceManager = traceManager;
        }

        /// <summary>
        /// Returns false when the host was not built and opened, so a failed start is reported to
        /// Topshelf as well as traced.
        /// </summary>
        public bool Start(HostControl hostControl)
        {
            var ilog = traceManager.GetLogProvider(AosTraceVariety.Ui);
            try
            {
                // The mutex name is shared with the sibling services, so they can take turns at
                // startup.
                using (var startupMutex = new Mutex(false, "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    bool hasmutex = false;
                    try
                    {
                        //lets wait for the other services to be initialized.
                        try
                        {
                            hasmutex = startupMutex.WaitOne(new TimeSpan(0, 0, 0, 20));
                        }
                        catch (AbandonedMutexException)
                        {
                            // The previous owner crashed; the mutex is now ours and startup continues.
                            hasmutex = true;
                        }
                        // This exact key spelling must match the entry in the config file.
                        var ident = ConfigurationManager.AppSettings.Get("serviceThumbrpint");
                        CertificateGenerator.ConfigureCertificate(36002.ToString(), CertificateGenerator.Names.Client, ident);
                        this.uiServiceHost = UiServiceFactory.BuildService(new OffsiteServerUiService(ilog));
                    }
                    catch (AbandonedMutexException)
                    {
                        //if this exceptions gets thrown the previous service crashed so we can still continue our work
                        hasmutex = true;
                    }
                    finally
                    {
                        try
                        {
                            // Only the owner may release; releasing an unowned mutex throws.
                            if (hasmutex)
                                startupMutex.ReleaseMutex();
                        }
                        catch (Exception ex)
                        {
                            Tracer.Warn("Failed to Release StartupSync Mutex", ex, this);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Logged instead of rethrown; uiServiceHost stays null, so the start is reported
                // as failed.
                Tracer.Fatal($"Cannot initialize {nameof (OffsiteServerUiService)}", ex, this);
            }
            return this.uiServiceHost != null;
        }

        public bool Stop(HostControl hostControl)
        {
            if (this.uiServiceHost != null)
            {
                try
                {
                    this.uiServiceHost.Close();
                    // Cleared only after a successful Close, so a failed Close leaves the
                    // reference set.
                    this.uiServiceHost = null;
                }
                catch { }
            }
            return true;
        }
    }


    /// <summary>
    /// Opens the host before returning it, so callers get a live endpoint or an exception.
    /// </summary>
    public static class UiServiceFactory
    {
        public static System.ServiceModel.ServiceHost BuildService(Lannoto.Contracts.OffsiteServer.Service.Interfaces.IOffsiteServerUiService
                                     handlerClass)
        {
            // Passing an instance makes WCF treat the service as a singleton, so its type must be
            // marked for single-instance mode.
            var host = new System.ServiceModel.Web.WebServiceHost(handlerClass);
            host.Open();
            return host;
        }
    }
}
