/*
 * Runs the dedup Windows service. OnStart hands Start to a delegate's BeginInvoke so that OnStart
 * returns at once. Start builds a provider factory and a log file, starts log rotation and a
 * DedupTcpServer, then opens a WCF host for ConsistentService whose user name validator is given
 * that TCP server. An exception that escapes Start reaches StartCallback, which writes it to the
 * event log and stops the service. OnStop stops rotation, the TCP server and the WCF host in that
 * order, catching failures at each step. The static provider factory that Start sets also backs
 * the lazily loaded overrides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceProcess;
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Logging;
using Lannoto.Providers.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Services.Dedup.S3;

namespace Lannoto.Services.Dedup
{
    class Service : ServiceBase
    {
        private DedupTcpServer tcpServer;
        private ILogRotationProvider logRotation;
        private ILogRotator logRotator;

        /// <summary>
        /// Static and set by Start, so DedupServiceFolderParent and GetDedupServiceOverrides need
        /// Start to have run first.
        /// </summary>
        private static ProviderFactory providerFactory;
        /// <summary>
        /// Cached for the life of the process once loaded; nothing shown reloads or clears it.
        /// </summary>
        private static DedupServiceOverrides dedupServiceOverrides;

        private ServiceHost wcfConsistentServiceHost;

        /// <summary>
        /// Internal static so other types in this assembly can reach the logger and authenticator
        /// handed to the WCF host.
        /// </summary>
        internal static ILogProvider wcfConsistentServiceLogger;
        internal static IJobAuthenticator authenticator;

        private IContainer components;

        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Start runs asynchronously and StartCallback receives the delegate as its state, so
            // it can call EndInvoke on the same delegate.
            Action startAction = Start;
            startAction.BeginInvoke(StartCallback, startAction);
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            // Null when Start has not reached log rotation. Each teardown step swallows its own
            // errors so that the later steps still run.
            if (logRotator != null)
            {
                try
                {
                    logRotator.Stop();
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { }
            }

            if (tcpServer != null)
            {
                try
                {
                    tcpServer.Close();
                    // Nulled only after Close returns; if Close throws, the field keeps the old
                    // server.
                    tcpServer = null;
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { }
            }

            StopWcfConsistentServiceHost();
        }

        public void Start()
        {
            string machineName = Environment.MachineName;
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            // Created before anything else because the log folder paths below and the static
            // folder property come from it.
            providerFactory = new ProviderFactory(machineName, version);

            // Stays a BlankLogProvider if the file logger cannot be built, so later Trace calls
            // still have a target.
            ILogProvider logger = new BlankLogProvider();
            try
            {
                logger = new LogProvider(Paths.Combine(providerFactory.ProfileFolderProvider.DedupServiceLogFolderParent, "DedupService.log"));
                providerFactory.SetDefaultLogger(logger);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Cannot initialize log providers: " + exception.Message);
            }

            Tls13.EnableTls13(logger);

            try
            {
                IList<ILogProvider> logProviders = new List<ILogProvider> { logger };

                IProfileFolderProvider profileFolderProvider = providerFactory.ProfileFolderProvider;
                logRotation = new LogRotationProvider(logger, profileFolderProvider.DedupServiceLogFolderParent, profileFolderProvider.DedupServiceLogArchiveFolder, 90, 2048);
                logRotator = new LogRotator(logger, logRotation);
                // Rotation is optional: on failure the exception is logged, the rotator is stopped
                // if it exists, and startup goes on.
                logRotator.Start();
            }
            catch (Exception exception)
            {
                logger.Trace("Start", "Exception while enabling log rotation: " + exception.Message);
                logger.Trace("Start", exception);
                logRotator?.Stop();
            }

            // Left null if its constructor throws, and the TCP server is still built with that
            // null value.
            IKillListPathProvider killListPathProvider = null;
            try
            {
                killListPathProvider = new KillListPathProvider(providerFactory.ProfileFolderProvider, logger);
            }
            catch (Exception ex)
            {
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to initialise KillListPathProvider", ex);
            }

            // Unlike the steps above, a failure here is not caught; it reaches StartCallback,
            // which stops the service.
            tcpServer = new DedupTcpServer(providerFactory, killListPathProvider, logger);
            tcpServer.Start();

            // The TCP server is passed as the job authenticator that checks WCF callers.
            StartWcfConsistentServiceHost(logger, tcpServer);
        }

        private void StartCallback(IAsyncResult ar)
        {
            // EndInvoke rethrows any exception raised inside Start on the worker thread.
            try
            {
                ((Action)ar.AsyncState).EndInvoke(ar);
            }
            catch (Exception exception)
            {
                try
                {
                    EventLog.WriteEntry("Service failed to start: " + exception, EventLogEntryType.Error);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch { }
                // ServiceBase.Stop leads to OnStop, which tears down whatever parts Start managed
                // to create.
                Stop();
            }
        }

        #region Consistent Service Host

        private void StartWcfConsistentServiceHost(ILogProvider logger, DedupTcpServer jobAuthenticator)
        {
            wcfConsistentServiceLogger = logger;
            // Set before the host exists, so StopWcfConsistentServiceHost always has a logger
            // whenever the host is non-null.
            authenticator = jobAuthenticator;

            // Removes any earlier host first, so repeated starts never leave two hosts open.
            StopWcfConsistentServiceHost();

            try
            {
                S3.ConsistentManager.Initialize();
                wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Opening ConsistentService");

                wcfConsistentServiceHost = new ServiceHost(typeof(ConsistentService));

                // Certificates
                ServiceCredentials credentials = wcfConsistentServiceHost.Credentials;
                credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.Lannoto, true);
                credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

                // Credential validation
                credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                // Every user name and password is checked by this custom validator, built on the
                // TCP server and the logger.
                credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ConsistentServiceUserNamePasswordValidator(jobAuthenticator, logger);

                wcfConsistentServiceHost.Open();
                wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Opened ConsistentService");
            }
            catch (Exception exception)
            {
                // Failures are logged and not rethrown, so the service keeps running with only the
                // TCP server.
                logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to open ConsistentService", exception);
            }
        }

        /// <summary>
        /// Stop the consistent service host.
        /// </summary>
        private void StopWcfConsistentServiceHost()
        {
            if (wcfConsistentServiceHost != null)
            {
                // Close is tried only on a host that is neither Faulted nor already Closed. A
                // faulted host goes straight to Abort below.
                if (wcfConsistentServiceHost.State != CommunicationState.Faulted && wcfConsistentServiceHost.State != CommunicationState.Closed)
                {
                    try
                    {
                        wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Closing ConsistentService");
                        wcfConsistentServiceHost.Close();
                        wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Closed ConsistentService");
                    }
                    catch (Exception exception)
                    {
                        wcfConsistentServiceLogger.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to close ConsistentService", exception);
                    }
                }

                // Catches both a faulted host and a Close that threw. Either way the host is not
                // Closed, so Abort forces it down.
                if (wcfConsistentServiceHost.State != CommunicationState.Closed)
                {
                    try
                    {
                        wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Aborting ConsistentService");
                        wcfConsistentServiceHost.Abort();
                        wcfConsistentServiceLogger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Aborted ConsistentService");
                    }
                    catch (Exception exception)
                    {
                        wcfConsistentServiceLogger.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed to abort ConsistentService", exception);
                    }
                }

                // Cleared even if Abort failed, so the next start builds a fresh host.
                wcfConsistentServiceHost = null;
            }
        }

        #endregion 

        public static DedupServiceOverrides GetDedupServiceOverrides(ILogProvider logger)
        {
            // Double-checked locking: the unlocked test skips the lock once the overrides are
            // loaded. The second test stops two threads that both passed the first test from
            // loading twice.
            if (dedupServiceOverrides == null)
            {
                lock (typeof(Service))
                {
                    if (dedupServiceOverrides == null)
                    {
                        // Reads DedupOverride.txt from the override folder under
                        // DedupServiceFolderParent. A null result means there are no usable
                        // overrides.
                        dedupServiceOverrides = DedupServiceOverrides.DeSerialize(Paths.Combine(Paths.Combine(DedupServiceFolderParent, FileAndFolderNames.OverrideFolder), "DedupOverride.txt"));
                        if (dedupServiceOverrides == null)
                        {
                            dedupServiceOverrides = new DedupServiceOverrides();
                            logger.Trace(null, System.Reflection.MethodBase.GetCurrentMethod(), "Default Dedup Service Overrides");
                        }
                        // Whether loaded or defaulted, the values are traced once, when they are
                        // first resolved.
                        logger.Trace(null, System.Reflection.MethodBase.GetCurrentMethod(), (ILoggable)dedupServiceOverrides, "Dedup Service Overrides");
                    }
                }
            }

            return dedupServiceOverrides;
        }

        /// <summary>
        /// Relies on the static provider factory, so it is only usable after Start has run.
        /// </summary>
        public static string DedupServiceFolderParent => providerFactory.ProfileFolderProvider.DedupServiceFolderParent;

        protected override void Dispose(bool disposing)
        {
            // Follows the designer pattern: components are disposed only on an explicit Dispose,
            // not from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Lannoto VM Backup Engine";
        }
    }
}
