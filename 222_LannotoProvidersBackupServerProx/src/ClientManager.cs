/*
 * Builds a new WCF channel factory for the backup server's protocol service from one connection's
 * settings, and closes a factory and its channel once a call is done. Callers create a factory,
 * open one channel from it, make a single call, then pass both to DisposeConnection in a finally
 * block, so no factory or channel is kept between calls.
 */
using System;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.Interfaces.Protocol;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Providers.BackupServer.Proxy
{
    public static class ClientManager
    {

        /// <summary>
        /// Get ChannelFactory to populate running connection channels - must be called for each connection attempt, not global
        /// </summary>
        /// <param name="connectionManager"></param>
        /// <returns></returns>
        internal static ChannelFactory<IWanProtocolService> GetChannelFactory(ConnectionDetail connectionManager)
        {
            var factory = new ChannelFactory<IWanProtocolService>(
                new NetTcpBinding(SecurityMode.Message)
                {
                    OpenTimeout = connectionManager.OpenTimeout,
                    CloseTimeout = connectionManager.CloseTimeout,
                    SendTimeout = connectionManager.SendTimeout,
                    ReceiveTimeout = connectionManager.ReceiveTimeout,
                    MaxReceivedMessageSize = 512 * 1024,
                    ReaderQuotas =
                    {
                        MaxStringContentLength = System.Int32.MaxValue
                    },
                    Security =
                    {
                        Message =
                        {
                            ClientCredentialType = MessageCredentialType.UserName
                        }
                    }
                },
                //Create our server hosting endpoint
                new EndpointAddress(new Uri(string.Format("net.tcp://{0}:{1}/{2}", connectionManager.ServerAddress, connectionManager.ServerPort, connectionManager.ServerWcfChannelName)),
                    Base.Security.CertificateGenerator.CreateDnsIdentity(Base.Security.CertificateGenerator.Names.Client))
                );
            // Credentials are set on the factory before any channel is created, because WCF makes
            // factory credentials read-only once the factory is opened.
            factory.Credentials.UserName.UserName = connectionManager.UserName;
            factory.Credentials.UserName.Password = connectionManager.Password;
            factory.Credentials.ClientCertificate.Certificate = Base.Security.CertificateGenerator.GetCertificate(Base.Security.CertificateGenerator.Names.Client, false);
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            return factory;
        }

        /// <summary>
        /// Dispose all proxy connections
        /// </summary>
        /// <param name="tcpFactory"></param>
        /// <param name="tcpProxy"></param>
        internal static void DisposeConnection(ChannelFactory<IWanProtocolService> tcpFactory, IWanProtocolService tcpProxy)
        {
            // Closes the channel before its factory. Both steps share one try, so an exception
            // from the channel's Close or Dispose skips the factory steps, and every exception is
            // caught here, so this method does not throw.
            try
            {
                // Either argument can be null when GetChannelFactory or CreateChannel threw before
                // the caller's variable was assigned.
                if (tcpProxy != null)
                {
                    ((IClientChannel)tcpProxy).Close();
                    ((IDisposable)tcpProxy).Dispose();
                    tcpProxy = null;
                }

                if (tcpFactory != null)
                {
                    tcpFactory.Close();
                    ((IDisposable)tcpFactory).Dispose();
                    tcpFactory = null;
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
