/*
 * Creates and opens the WCF host for the offsite server's IOffsiteServerRestService contract on a
 * net.tcp base address. The binding uses message security with user name credentials, which
 * ControlChannelCredentialValidator checks, and the host presents the Rest certificate. Throttling
 * is unlimited, and the host is already open when it is returned.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Services.OffsiteServer.Library.Security;

namespace Lannoto.Services.OffsiteServer
{
    public static class RestServiceFactory
    { 
        #region Singleton
        
        public static ServiceHost BuildService(IOffsiteServerRestService handlerClass, IOffsiteServerProviderFactory providerFactory,
            string handlerClassAddress, string listenOnAddress, string listenOnPort)
        {
            var serviceHost = new ServiceHost(handlerClass,
                new[] { new System.Uri($"net.tcp://{listenOnAddress}:{listenOnPort}") });

            // Sessions, instances and calls are all capped at int.MaxValue, so WCF in effect does
            // not throttle this host.
            var throttlingBehavior = new ServiceThrottlingBehavior();
            throttlingBehavior.MaxConcurrentSessions = int.MaxValue;
            throttlingBehavior.MaxConcurrentInstances = int.MaxValue;
            throttlingBehavior.MaxConcurrentCalls = int.MaxValue;
            serviceHost.Description.Behaviors.Add(throttlingBehavior);
            // The default credentials behaviour is removed so that PasswordServiceCredentials can
            // take its place. The credential settings further down are applied after this swap.
            serviceHost.Description.Behaviors.Remove<ServiceCredentials>();

            serviceHost.Description.Behaviors.Add(new PasswordServiceCredentials());

            var serviceBinding = new NetTcpBinding(SecurityMode.Message);
            serviceBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // Incoming messages are capped at 20 * 1024 * 1024 = 20,971,520 bytes, and arrays at 2
            // * 1024 * 1024 = 2,097,152 elements.
            serviceBinding.MaxReceivedMessageSize = 20 * 1024 * 1024;
            serviceBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            serviceBinding.ReaderQuotas.MaxArrayLength = 2 * 1024 * 1024;
            serviceHost.AddServiceEndpoint(typeof(IOffsiteServerRestService), serviceBinding, handlerClassAddress);

            // Uses a SSL certificate for wire encryption.
            serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ControlChannelCredentialValidator(providerFactory);
            serviceHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;
            serviceHost.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.Rest);
            serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            // If Open throws, the exception reaches the caller and no host is returned.
            serviceHost.Open();
            return serviceHost;
        }
        
        #endregion
    }
}
