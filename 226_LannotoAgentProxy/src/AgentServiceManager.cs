/*
 * Hosts one given IAgentService object as a WCF service on net.tcp and starts it listening.
 * BuildService sets the base address from host and port and removes concurrency throttling. It
 * then adds one endpoint whose binding size limits mirror the client side in
 * AgentServiceClientManager, attaches a freshly generated service certificate, and opens the host
 * before returning it. The caller owns the open host.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;

namespace Lannoto.Agent.Proxy
{
    public static class AgentServiceManager
    {
        public static ServiceHost BuildService(
            Interface.IAgentService handlerClass,
            string handlerClassAddress,
            string listenOnAddress,
            string listenOnPort)
        {
            var agentServiceClass = handlerClass;

            // Passing an instance rather than a type makes WCF serve every call with that one
            // object, which requires the service class to allow single-instance mode.
            var tcpServiceHost = new ServiceHost(agentServiceClass, new Uri(string.Format("net.tcp://{0}:{1}", listenOnAddress, listenOnPort)));

            // Setting all three limits to int.MaxValue keeps WCF from capping concurrent sessions,
            // instances or calls.
            var throttle = new ServiceThrottlingBehavior
                {
                    MaxConcurrentSessions = int.MaxValue,
                    MaxConcurrentInstances = int.MaxValue,
                    MaxConcurrentCalls = int.MaxValue,
                };

            tcpServiceHost.Description.Behaviors.Add(throttle);

            //Build binding
            var netTcpBinding = new NetTcpBinding();
            netTcpBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            netTcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            netTcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;

            netTcpBinding.MaxReceivedMessageSize = 20971520; // 20MB
            netTcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue; // Set to max since its very liebral
            netTcpBinding.ReaderQuotas.MaxArrayLength = 2097152;

            tcpServiceHost.AddServiceEndpoint(typeof(Interface.IAgentService), netTcpBinding, handlerClassAddress);
            // A new certificate is generated on each call, under the name the client expects as
            // the DNS identity in GetChannelFactory.
            tcpServiceHost.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GenerateCertificate("TempAltCert");

            tcpServiceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            tcpServiceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            //Open
            tcpServiceHost.Open();

            return tcpServiceHost;
        }
    }
}
