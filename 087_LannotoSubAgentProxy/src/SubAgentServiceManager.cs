/*
 * Creates and opens the server-side WCF host for the sub-agent service, the partner of the client
 * factories in SubAgentServiceClientManager. The given handler object is hosted as a single
 * instance, so every call reaches that one object. Throttle limits are raised to int.MaxValue. The
 * binding matches the client's message security and quotas. Credentials use UserNamePassValidator
 * and a generated certificate whose name equals the DNS identity the client expects. The host is
 * opened before it is returned, so the caller receives a listening host.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Proxy;

namespace Lannoto.SubAgent.Proxy
{
  public static class SubAgentServiceManager
  {
    public static ServiceHost BuildService(ISubAgentService handlerClass, string handlerClassAddress, string listenOnAddress, string listenOnPort, IWindowsConnectionProvider windowsConnectionProvider, ILogProvider logProvider)
    {
      ISubAgentService singletonService = handlerClass;
      // The base address has no path; the endpoint added below supplies it.
      ServiceHost serviceReference = new ServiceHost(singletonService, new Uri($"net.tcp://{listenOnAddress}:{listenOnPort}"));
      ServiceThrottlingBehavior serviceThrottle = new ServiceThrottlingBehavior();
      {
        serviceThrottle.MaxConcurrentSessions = int.MaxValue;
        serviceThrottle.MaxConcurrentInstances = int.MaxValue;
        serviceThrottle.MaxConcurrentCalls = int.MaxValue;
      }

      serviceReference.Description.Behaviors.Add(serviceThrottle);

      NetTcpBinding binding = new NetTcpBinding(SecurityMode.Message);
      binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
      binding.MaxReceivedMessageSize = 20971520;
      binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
      binding.ReaderQuotas.MaxArrayLength = 2097152;

      // handlerClassAddress is relative to the base URI and must equal the client's
      // ServerWcfChannelName, by default LannotoSubAgentService, for the addresses to match.
      serviceReference.AddServiceEndpoint(typeof(ISubAgentService), binding, handlerClassAddress);

      serviceReference.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
      // Each incoming user name and password pair is passed to Validate; a throw there rejects the
      // call.
      serviceReference.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new UserNamePassValidator(windowsConnectionProvider, logProvider);
      serviceReference.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GenerateCertificate("LannotoSubAgentServerCert");
      serviceReference.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
      serviceReference.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

      // Opening here means all configuration must be done above; changes to credentials after Open
      // have no effect.
      serviceReference.Open();

      return serviceReference;
    }
  }
}
