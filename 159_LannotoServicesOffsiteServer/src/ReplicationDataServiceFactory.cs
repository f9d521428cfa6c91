/*
 * Wraps an already-built replication data service instance in a WCF ServiceHost, configures it and
 * opens it before handing it back. BuildService runs fixed steps on the host description: swap in
 * password credentials, attach a tracing error handler, set user-name validation and the service
 * certificate, then open. All of these must happen before Open, because WCF freezes the
 * description once the host opens. No base address or endpoint is added here. SafeCloseDataService
 * is the shutdown counterpart for a host built this way.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Services.OffsiteServer.Library.Security;
using Lannoto.Store.Services.Server.Wcf.Security;
using Lannoto.Store.Utils;
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lannoto.Services.OffsiteServer
{
    public static class ReplicationDataServiceFactory
    {
        #region Public Methods

        public static ServiceHost BuildService(IReplicationDataService replicationDataService, IOffsiteServerProviderFactory providerFactory)
        {
            var serviceHost = new ServiceHost(replicationDataService);

            // SetBehaviours runs before SetCredentials, so the credential settings are made after
            // the default ServiceCredentials has been removed and replaced.
            SetBehaviours(serviceHost, providerFactory.DefaultLogger);
            SetTracing(serviceHost);
            SetCredentials(serviceHost, providerFactory);
            TryOpenService(serviceHost, providerFactory.DefaultLogger);

            return serviceHost;
        }

        #endregion


        #region Private Methods

        private static void SetTracing(ServiceHost serviceHost)
        {
            // Logs the service name, its configuration name and base addresses so each configured
            // host can be told apart in the trace.
            Tracer.Info("Configuring '" + serviceHost.Description.Name + "' (configuration '" + serviceHost.Description.ConfigurationName + "')",
                serviceHost.BaseAddresses, MethodBase.GetCurrentMethod());
            // One handler instance is created and captured by the lambda, so every channel
            // dispatcher shares it when dispatch behaviors are applied during Open.
            var errorHandler = new TracingErrorHandler(serviceHost.Description);
            serviceHost.Description.Behaviors.Add(new ApplyDispatchBehaviorBehavior(
                (description, hostBase, dispatcher) =>
                {
                    dispatcher.ErrorHandlers.Add(errorHandler);
                })
            );
        }

        private static void SetBehaviours(ServiceHost service, ILogProvider logProvider)
        {
            service.Description.Behaviors.Remove<ServiceCredentials>();
            service.Description.Behaviors.Add(new PasswordServiceCredentials());
        }

        private static void SetCredentials(ServiceHost service, IOffsiteServerProviderFactory providerFactory)
        {
            // Custom mode makes WCF call ControlChannelCredentialValidator for each user name and
            // password instead of checking Windows accounts.
            service.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            service.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ControlChannelCredentialValidator(providerFactory);
            service.Credentials.ServiceCertificate.Certificate = CertificateCache.Instance.GetCertificate("LannotoAosControlCert");
            service.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            service.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        }

        private static void TryOpenService(ServiceHost service, ILogProvider logProvider)
        {
            // The flag stays false if Open throws, so the finally block aborts the half-opened
            // host and logs "Failed to start". There is no catch, so the exception still reaches
            // BuildService's caller.
            var opened = false;

            try
            {
                service.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on the opening thread, which the
                // service's later SQLite connections on this thread would enlist in (and lock on).
                System.Transactions.Transaction.Current = null;
                opened = true;
            }
            finally
            {
                if (!opened)
                {
                    service.Abort();
                }

                if (service.State == CommunicationState.Opened)
                {
                    logProvider.Trace(null, MethodBase.GetCurrentMethod(), "Replication Host Successful - CommunicationState Opened");
                    // With no endpoints, FirstOrDefault gives null and the message reads
                    // "Listening on: " with nothing after it.
                    logProvider.Trace(null, MethodBase.GetCurrentMethod(), string.Format("Listening on: {0}", service.Description.Endpoints.FirstOrDefault()?.Address.Uri));
                }
                else
                {
                    logProvider.Trace(null, MethodBase.GetCurrentMethod(), "Failed to start");
                }
            }
        }

        /// <summary>
        /// A null host is ignored. If Close throws, for example on a faulted host, the finally
        /// block calls Abort instead. Any exception, including one from Abort, is swallowed by the
        /// outer catch, so callers never see a shutdown failure.
        /// </summary>
        public static void SafeCloseDataService(ServiceHost service)
        {
            try
            {
                if (service != null)
                {
                    var closed = false;
                    try
                    {
                        service.Close();
                        closed = true;
                    }
                    finally
                    {
                        if (!closed)
                        {
                            service.Abort();
                        }
                    }
                    service = null;
                }
            }
            catch { }
        }

        #endregion

    }
}
