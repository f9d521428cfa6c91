/*
 * Creates and opens a net.tcp WCF host for IOffsiteServerService on a given address and port, and
 * returns it. On .NET the binding uses message security with user-name credentials and the service
 * certificate. On Mono it runs without channel security and reads credentials from headers
 * instead. Both paths use the same ControlChannelCredentialValidator. If Open throws, the
 * exception goes to the caller and no host is returned.
 */
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Services.OffsiteServer.Library.Security;
using Lannoto.Store.Utils;
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using PrincipalPermissionMode = System.ServiceModel.Description.PrincipalPermissionMode;

namespace Lannoto.Services.OffsiteServer
{
    public static class RestServiceFactory
    {
        #region Public Methods

        public static ServiceHost BuildService(IOffsiteServerService handlerClass, IOffsiteServerProviderFactory providerFactory,
            string handlerClassAddress, IPAddress listenOnAddress, int listenOnPort)
        {
            var serviceHost = new ServiceHost(handlerClass, new Uri(String.Format("net.tcp://{0}:{1}", listenOnAddress, listenOnPort)));

            // Int32.MaxValue on all three limits lifts WCF's default caps, so concurrent sessions,
            // instances and calls are not throttled by the host.
            var throttleBehaviour = new ServiceThrottlingBehavior()
            {
                MaxConcurrentSessions = Int32.MaxValue,
                MaxConcurrentInstances = Int32.MaxValue,
                MaxConcurrentCalls = Int32.MaxValue
            };

            serviceHost.Description.Behaviors.Add(throttleBehaviour);
            serviceHost.Description.Behaviors.Remove<ServiceCredentials>();
            serviceHost.Description.Behaviors.Add(new PasswordServiceCredentials());

            var binding = new NetTcpBinding(System.ServiceModel.SecurityMode.Message);
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // Incoming messages may be up to 20971520 bytes, strings have no length limit, and
            // arrays may hold up to 2097152 elements.
            binding.MaxReceivedMessageSize = 20971520;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = 2097152;

            // Mono's WCF has no message security: there (on the loopback address, see Service) the
            // channel runs without security and the client's user name and password come in
            // message headers, checked per request by the same validator (UserNameHeaderBehavior).
            var onMono = Type.GetType("Mono.Runtime") != null;
            if (onMono) binding.Security.Mode = System.ServiceModel.SecurityMode.None;

            var endpoint = serviceHost.AddServiceEndpoint(typeof(IOffsiteServerService), binding, handlerClassAddress);

            serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            // The validator is assigned before the Mono header behavior reads it back on the next
            // line, so both paths check credentials with the same object.
            serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ControlChannelCredentialValidator(providerFactory);
            if (onMono) endpoint.Behaviors.Add(new UserNameHeaderBehavior(serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator));
            serviceHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            serviceHost.Credentials.ServiceCertificate.Certificate = Base.Security.CertificateGenerator.GetCertificate(Base.Security.CertificateGenerator.Names.AosControlChannel, true);
            serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

            // Open validates the description, binding and credentials together, so any
            // configuration error from the steps above surfaces here.
            serviceHost.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on the opening thread, which the
            // service's later SQLite connections on this thread would enlist in (and lock on).
            System.Transactions.Transaction.Current = null;

            return serviceHost;
        }

        #endregion
    }
}
