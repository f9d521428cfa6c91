/*
 * Creates a WCF client for the replication data service, with the endpoint taken from a named
 * configuration and its host and port replaced. The base constructor receives the rebuilt address.
 * The constructor then sets user name credentials, a client certificate and service certificate
 * checks on the channel factory, and adds an error-tracing behavior to the endpoint.
 */
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Store.Services.Client;
using Lannoto.Store.Utils;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Lannoto.Providers.OffsiteServer.Client
{
    public class ReplicationDataWcfClient : WcfClient<IReplicationDataService>
    {
        public ReplicationDataWcfClient(
          string endpointConfigurationName,
          string host,
          string username,
          string password,
          int port)
          : base(endpointConfigurationName, ReplicationDataWcfClient.BuildEndpointAddress(endpointConfigurationName, host, port))
        {
            this.InitReplicationClient(username, password);
        }

        private static EndpointAddress BuildEndpointAddress(
          string endpointConfigurationName,
          string host,
          int port)
        {
            EndpointAddress address = WcfInfo<IReplicationDataService>.ForEndpointConfiguration(endpointConfigurationName).Endpoint.Address;
            return new EndpointAddress(new UriBuilder(address.Uri)
            {
                Port = port,
                Host = host
            }.Uri, address.Identity);
        }

        private void InitReplicationClient(string username, string password)
        {
            // Credentials are set on the shared channel factory, so every channel it creates later
            // uses them.
            this.ChannelFactory.Credentials.UserName.UserName = username;
            this.ChannelFactory.Credentials.UserName.Password = password;
            // The client certificate is looked up by name in CertificateCache once, when the
            // client is constructed.
            this.ChannelFactory.Credentials.ClientCertificate.Certificate = CertificateCache.Instance.GetCertificate("LannotoAosControlCert-client");
            
            this.ChannelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            this.ChannelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

            // WcfTraceErrorsBehavior.Instance is one shared behavior object added to this client's
            // endpoint.
            this.Endpoint.EndpointBehaviors.Add((IEndpointBehavior)WcfTraceErrorsBehavior.Instance);
        }
    }
}
