/*
 * Builds, opens and closes the WCF host that carries replication data. BuildService creates the
 * host on a net.tcp base address, then runs SetBehaviours, SetBinding and SetCredentials before
 * TryOpenService, because the host's description must be complete before it opens. Callers connect
 * over TLS that uses the replication certificate and are admitted by user name and password
 * through ControlChannelCredentialValidator. SafeCloseDataService is the matching shutdown step
 * and swallows every failure.
 */
using System.IdentityModel.Selectors;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Services.OffsiteServer.Library.Security;

namespace Lannoto.Services.OffsiteServer
{
    public static class ReplicationDataServiceFactory
    {
        #region Singleton
        
        public static ServiceHost BuildService(IReplicationDataService handlerClass, IOffsiteServerProviderFactory providerFactory, string handlerClassAddress, string listenOnAddress, string listenOnPort)
        {
            var serviceHost = new ServiceHost(handlerClass,
                new[] { new System.Uri($"net.tcp://{listenOnAddress}:{listenOnPort}") });

            SetBehaviours(serviceHost);
            SetBinding(serviceHost, handlerClassAddress);
            SetCredentials(serviceHost, providerFactory);

            // Any exception from Open still reaches this method's caller after TryOpenService has
            // aborted the host and logged the failure.
            TryOpenService(serviceHost, providerFactory.DefaultLogger);
            return serviceHost;
        }

        #endregion

        private static void SetBehaviours(ServiceHost service)
        {
            var throttlingBehavior = new ServiceThrottlingBehavior
            {
                MaxConcurrentSessions = int.MaxValue,
                MaxConcurrentInstances = int.MaxValue,
                MaxConcurrentCalls = int.MaxValue
            };

            service.Description.Behaviors.Add(throttlingBehavior);
            // The default credentials behaviour is removed before PasswordServiceCredentials is
            // added. SetCredentials runs afterwards, so its settings go to the credentials
            // behaviour that is present after the swap.
            service.Description.Behaviors.Remove<ServiceCredentials>();

            service.Description.Behaviors.Add(new PasswordServiceCredentials());
        }

        private static void SetBinding(ServiceHost service, string handlerClassAddress)
        {
            // With TransportWithMessageCredential, TLS on the TCP channel protects the connection,
            // and the user name and password travel in each message.
            var serviceBinding = new NetTcpBinding(SecurityMode.TransportWithMessageCredential);

            serviceBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            serviceBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            serviceBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            // 256 * 1024 * 1024 gives 268,435,456 bytes. The buffer size and the received message
            // size are kept equal, as WCF requires in buffered mode.
            serviceBinding.MaxBufferPoolSize = 256 * 1024 * 1024;
            serviceBinding.MaxBufferSize = 256 * 1024 * 1024;
            serviceBinding.MaxConnections = 256;
            serviceBinding.MaxReceivedMessageSize = 256 * 1024 * 1024;
            // Incoming XML may nest at most 32 levels, and arrays are capped at 65 * 1024 * 1024 =
            // 68,157,440 elements.
            serviceBinding.ReaderQuotas.MaxDepth = 32;
            serviceBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            serviceBinding.ReaderQuotas.MaxArrayLength = 65 * 1024 * 1024;
            // A reply that cannot be sent within an hour fails, and a session with no incoming
            // message for an hour is dropped.
            serviceBinding.SendTimeout = System.TimeSpan.FromHours(1);
            serviceBinding.ReceiveTimeout = System.TimeSpan.FromHours(1);
            service.AddServiceEndpoint(typeof(IReplicationDataService), serviceBinding, handlerClassAddress);
        }

        private static void SetCredentials(ServiceHost service, IOffsiteServerProviderFactory providerFactory)
        {
            service.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            service.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ControlChannelCredentialValidator(providerFactory);
            service.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;
            // The TLS server certificate comes from CertificateGenerator under the Replication
            // name.
            service.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.Replication);
            // Client certificates are accepted without chain or revocation checks, so admission
            // depends on the user name and password checked by the validator.
            service.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            service.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;
        }

        /// <summary>
        /// Tries to open the service. If the operation fails, the service will be aborted.
        /// </summary>
        /// <param name="service">The service instance.</param>
        /// <param name="logProvider">The current log provider</param>
        private static void TryOpenService(ServiceHost service, ILogProvider logProvider)
        {
            bool success = false;
            try
            {
                service.Open();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    service.Abort();
                }
                if (service.State == CommunicationState.Opened)
                {
                    logProvider.Trace(null, MethodInfo.GetCurrentMethod(), "Replication Host Successful - CommunicationState Opened");
                    logProvider.Trace(null, MethodInfo.GetCurrentMethod(), $"Listening on: {service.Description.Endpoints.FirstOrDefault()?.Address.Uri}");
                }
                else
                {
                    logProvider.Trace(null, MethodInfo.GetCurrentMethod(), "Failed to start");
                }
            }
        }

        /// <summary>
        /// A null host does nothing. If Close throws, the host is aborted instead, and the outer
        /// catch swallows any remaining exception, so the caller never sees a shutdown error.
        /// </summary>
        public static void SafeCloseDataService(ServiceHost service)
        {
            try
            {
                if (service != null)
                {
                    bool success = false;
                    try
                    {
                        service.Close();
                        success = true;
                    }
                    finally
                    {
                        if (!success)
                        {
                            service.Abort();
                        }
                    }
                    service = null;
                }
            }
            catch
            {
            }
        }
    }
}
