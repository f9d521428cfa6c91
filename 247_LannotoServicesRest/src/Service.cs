/*
 * Runs the REST endpoint as a Windows service, and the console path in Program calls Start and
 * Stop directly. Start lets one process at a time through startup by using a named system mutex,
 * waiting up to 20 seconds for it. If the wait times out, startup still runs without holding the
 * mutex. It then configures the certificate and builds the service host, which stays in
 * serviceHost until OnStop closes it.
 */
namespace Lannoto.Services.Rest
{
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Threading;
    using Lannoto.Base.Security;
    using Lannoto.Services.Rest.Library;

    class Service : ServiceBase
    {
        /// <summary>
        /// Start sets this only when the host is built without error. While it is null, OnStop has
        /// nothing to close.
        /// </summary>
        private ServiceHost serviceHost = null;

        private IContainer components = null;

        public Service()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            this.Start(args);
        }
        
        protected override void OnStop()
        {
            try
            {
                if (this.serviceHost == null)
                    return;

                this.serviceHost.Close();
                // Clearing the field turns any later OnStop call into an early return.
                this.serviceHost = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failures in certificate setup and host opening are rethrown, so a failed start is
        /// reported instead of leaving serviceHost null silently.
        /// </summary>
        public void Start(string[] args)
        {
            try
            {
                using (var mtx = new System.Threading.Mutex(false, "Lannoto Startup Sync Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    // Records ownership so the finally block releases only a mutex this thread
                    // holds. ReleaseMutex throws when the calling thread does not own the mutex.
                    bool mtxAcquired = false;

                    try
                    {
                        try
                        {
                            // Wait for exclusive startup access
                            mtxAcquired = mtx.WaitOne(new System.TimeSpan(0, 0, 0, 20));
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex is still owned by this thread and must be
                            // released; the startup steps below still run.
                            mtxAcquired = true;

                        }

                        // Create the rest certificate
                        CertificateGenerator.ConfigureCertificate("35113", CertificateGenerator.Names.LannotoREST);
                        // Load the rest service
                        this.serviceHost = RestServiceFactory.BuildService(new RestService());
                    }
                    finally
                    {
                        try
                        {
                            // A timed-out wait leaves this false, so a mutex that was never
                            // acquired is not released.
                            if (mtxAcquired)
                                mtx.ReleaseMutex();
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases when disposing is true.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service";
        }
    }
}
