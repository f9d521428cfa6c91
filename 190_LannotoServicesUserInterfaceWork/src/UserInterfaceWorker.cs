/*
 * Starts and stops a user-interface service as a worker. Start runs certificate and TLS setup,
 * then builds the service through the injected service manager while holding a named Mutex, so
 * processes that open the same mutex name build one at a time. Stop unloads the service through
 * the same manager. The private startup method logs and rethrows its errors, while Start and Stop
 * log errors and return normally.
 */
namespace Lannoto.Services.UserInterface.Worker
{
    using System;
    using System.Reflection;
    using System.Threading;

    using Lannoto.Base.Security;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Proxy;
    using Lannoto.Contracts.Interfaces.Workers;

    public class UserInterfaceWorker
        : IWorker
    {
        private readonly ILogProvider logProvider;

        private readonly IServiceManager userInterfaceServiceManager;

        /// <summary>
        /// Both dependencies are required, and a null for either throws ArgumentNullException
        /// before any field is set.
        /// </summary>
        public UserInterfaceWorker(
            ILogProvider logProvider, 
            IServiceManager userInterfaceServiceManager)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (userInterfaceServiceManager == null)
            {
                throw new ArgumentNullException(nameof(userInterfaceServiceManager));
            }

            this.logProvider = logProvider;
            this.userInterfaceServiceManager = userInterfaceServiceManager;
        }

        /// <summary>
        /// Builds the service under the named Mutex. Any exception, whether from waiting, building
        /// or releasing, is logged and rethrown to Start.
        /// </summary>
        private void StartWcfService()
        {
            try
            {
                using (var mutex = new Mutex(
                    false, 
                    "Lannoto Service Startup Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    var hasHandle = false;
                    try
                    {
                        try
                        {
                            // WaitOne waits up to 20 seconds and returns false on timeout.
                            // BuildService is still called in that case, but hasHandle stays
                            // false, so the release below is skipped.
                            hasHandle = mutex.WaitOne(new TimeSpan(0, 0, 0, 20));
                            this.userInterfaceServiceManager.BuildService();
                        }
                        catch (AbandonedMutexException)
                        {
                            // AbandonedMutexException means a previous holder ended without
                            // releasing, and ownership passes to this thread. That is why
                            // hasHandle is true here, and the build that WaitOne's throw skipped
                            // runs now.
                            hasHandle = true; 
                            this.userInterfaceServiceManager.BuildService();
                        }
                    }
                    finally
                    {
                        try
                        {
                            // ReleaseMutex throws when the calling thread does not own the mutex,
                            // so release happens only when ownership was obtained.
                            if (hasHandle)
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logProvider.Trace(
                                this.logProvider.GetTypeMethodLabel(
                                    this.GetType().ToString(), 
                                    MethodBase.GetCurrentMethod().Name),
                                "Failed to Release Vellarel Service Startup Mutex",
                                ex);
                            // Rethrowing from inside finally replaces any exception still
                            // propagating from the build with this release failure.
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(), 
                        MethodBase.GetCurrentMethod().Name),
                    e);

                throw;
            }
        }

        public void Start()
        {
            try
            {
                // Certificate and TLS setup come before building, so a failure in either skips
                // StartWcfService entirely.
                CertificateGenerator.ConfigureCertificate(
                    "36013", 
                    CertificateGenerator.Names.NHW_AC_VMB_UIS_W_ARGUS_GDI_Client);

                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(), 
                        MethodBase.GetCurrentMethod().Name), "Starting Vellarel Controller");

                Tls13.EnableTls13(this.logProvider);

                this.StartWcfService();

                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(), 
                        MethodBase.GetCurrentMethod().Name), "Vellarel Controller Started");
            }
            catch (Exception e)
            {
                // Errors from every step, including those rethrown by StartWcfService, end here
                // and are not rethrown, so Start itself always returns normally.
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(), 
                        MethodBase.GetCurrentMethod().Name), e);
            }
        }

        public void Stop()
        {
            try
            {
                // Unloading takes no mutex, and any exception is logged and then dropped.
                this.userInterfaceServiceManager.UnloadService();
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(), 
                        MethodBase.GetCurrentMethod().Name),
                    e);
            }
        }
    }
}
