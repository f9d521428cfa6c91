/*
 * Builds WCF channel factories for the offsite server's control contract over net.tcp, and tears
 * them down again. GetChannelFactory picks one timeout set from the connection details, sets up
 * message security with a user name and a client certificate, and sets size quotas. It then points
 * the endpoint at an address built from the same details and, on Mono, swaps in a custom binding
 * without security. The factory comes back unopened. The caller makes channels from it and later
 * hands both factory and channel to SafelyDisposeChannelFactory, which swallows every exception
 * and reports through its out flag whether the factory was closed.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using ServiceTimeoutType = Lannoto.Obs.SharedContracts.Service.Data.Connection.ServiceTimeoutType;

namespace Lannoto.Providers.OffsiteServer.Client.ClientFactories
{
    public static class ControlChannelClientFactory
    {
        public static ChannelFactory<IOffsiteServerService> GetChannelFactory(ControlConnectionDetails connectionManager,
            ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {
            var netTcpBindnig = new NetTcpBinding();
            // Each case copies all four timeouts from one set. Any value not named in the first
            // four cases, such as a newly added enum member, falls to CustomTimeouts rather than
            // failing.
            switch (timeoutType)
            {
                case ServiceTimeoutType.Short:
                    netTcpBindnig.OpenTimeout = connectionManager.ShortTimeouts.OpenTimeout;
                    netTcpBindnig.CloseTimeout = connectionManager.ShortTimeouts.CloseTimeout;
                    netTcpBindnig.SendTimeout = connectionManager.ShortTimeouts.SendTimeout;
                    netTcpBindnig.ReceiveTimeout = connectionManager.ShortTimeouts.ReceiveTimeout;
                    break;
                case ServiceTimeoutType.Medium:
                    netTcpBindnig.OpenTimeout = connectionManager.MediumTimeouts.OpenTimeout;
                    netTcpBindnig.CloseTimeout = connectionManager.MediumTimeouts.CloseTimeout;
                    netTcpBindnig.SendTimeout = connectionManager.MediumTimeouts.SendTimeout;
                    netTcpBindnig.ReceiveTimeout = connectionManager.MediumTimeouts.ReceiveTimeout;
                    break;
                case ServiceTimeoutType.Long:
                    netTcpBindnig.OpenTimeout = connectionManager.LongTimeouts.OpenTimeout;
                    netTcpBindnig.CloseTimeout = connectionManager.LongTimeouts.CloseTimeout;
                    netTcpBindnig.SendTimeout = connectionManager.LongTimeouts.SendTimeout;
                    netTcpBindnig.ReceiveTimeout = connectionManager.LongTimeouts.ReceiveTimeout;
                    break;
                case ServiceTimeoutType.Infinite:
                    netTcpBindnig.OpenTimeout = connectionManager.InfiniteTimeouts.OpenTimeout;
                    netTcpBindnig.CloseTimeout = connectionManager.InfiniteTimeouts.CloseTimeout;
                    netTcpBindnig.SendTimeout = connectionManager.InfiniteTimeouts.SendTimeout;
                    netTcpBindnig.ReceiveTimeout = connectionManager.InfiniteTimeouts.ReceiveTimeout;
                    break;
                default:
                    netTcpBindnig.OpenTimeout = connectionManager.CustomTimeouts.OpenTimeout;
                    netTcpBindnig.CloseTimeout = connectionManager.CustomTimeouts.CloseTimeout;
                    netTcpBindnig.SendTimeout = connectionManager.CustomTimeouts.SendTimeout;
                    netTcpBindnig.ReceiveTimeout = connectionManager.CustomTimeouts.ReceiveTimeout;
                    break;
            }
            netTcpBindnig.Security.Mode = SecurityMode.Message;
            netTcpBindnig.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            netTcpBindnig.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // 20971520 bytes is 20 × 1024 × 1024; a received message larger than this is rejected
            // by the channel.
            netTcpBindnig.MaxReceivedMessageSize =
                20971520;
            netTcpBindnig.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            // MaxArrayLength counts array elements, here 2 × 1024 × 1024, while string content
            // above is left unbounded at Int32.MaxValue.
            netTcpBindnig.ReaderQuotas.MaxArrayLength = 2097152;

            var uri =
                new Uri(string.Format("net.tcp://{0}:{1}/{2}", connectionManager.ServerAddress,
                    connectionManager.ServerPort, connectionManager.ServerWcfChannelName));

            // The expected DNS identity is made from the same certificate name, OsaWcfControlled,
            // as the client certificate set further down.
            var tcpFactory = new ChannelFactory<IOffsiteServerService>(netTcpBindnig,
                new EndpointAddress(uri, CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.OsaWcfControlled)));

            // controls the max size of the object getting passed on the WCF calls and it has to be set on every single Operation Behaviour
            foreach (OperationDescription op in tcpFactory.Endpoint.Contract.Operations)
            {
                // Find returns null when an operation has no data contract serializer behavior,
                // and such operations keep their default graph limit.
                var dataContractBehavior =
                    op.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = WcfHelper.GetMaxItemsInObjectGraph();
                }
            }

            tcpFactory.Credentials.UserName.UserName = connectionManager.UserName;
            tcpFactory.Credentials.UserName.Password = connectionManager.Password;
            // Mono's WCF has no message security: there the user name and password travel in
            // message headers on a channel without security (the server listens on loopback only).
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mode is changed before the custom binding is built below, because CustomBinding
                // copies the binding's elements when constructed; a change made afterwards would
                // not reach the endpoint.
                netTcpBindnig.Security.Mode = SecurityMode.None;
                tcpFactory.Endpoint.Behaviors.Add(new UserNameHeaderBehavior());
                // Mono's net.tcp always adds a transaction flow element, whose factory leaves a completed
                // TransactionScope on the calling thread (as in 167's client); nothing flows transactions.
                var custom = new CustomBinding(netTcpBindnig);
                // Removing the element from the copy leaves the NetTcpBinding untouched; only the
                // endpoint's binding, replaced next, loses it.
                custom.Elements.Remove<TransactionFlowBindingElement>();
                tcpFactory.Endpoint.Binding = custom;
            }

            //client certificate, so service can validate caller
            tcpFactory.Credentials.ClientCertificate.Certificate =
                        CertificateGenerator.GetCertificate(CertificateGenerator.Names.OsaWcfControlled);             
            
            //this tells the service validation mode for our valid certificate(without this/not set, service will throw unknown root cert exception
            tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode =
                X509CertificateValidationMode.None;
            tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            
            // Returned unopened; the caller owns the factory and its channels and must close them,
            // for instance through SafelyDisposeChannelFactory.
            return tcpFactory;
        }

        /// <summary>
        /// Disposes the proxy first and the factory second, each in its own try, so a failing proxy
        /// dispose does not stop the factory from closing; all exceptions are swallowed.
        /// </summary>
        public static void SafelyDisposeChannelFactory(ChannelFactory<IOffsiteServerService> tcpFactory,
            IClientChannel tcpProxy, out Boolean disposedCorrectly)
        {
            // Starts false and becomes true only once the factory was non-null and both Close and
            // Dispose returned. A null factory therefore reports false, and a proxy failure alone
            // leaves the flag unaffected.
            disposedCorrectly = false;
            try
            {
                if (tcpProxy != null)
                {
                    tcpProxy.Dispose();
                    // Nulling the parameter clears only this method's copy; the caller's variable
                    // still refers to the disposed channel.
                    tcpProxy = null;
                }

            }
            catch (Exception)
            {
            }

            try
            {
                if (tcpFactory != null)
                {
                    // If Close throws, Dispose is skipped and the flag stays false.
                    tcpFactory.Close();
                    ((IDisposable)tcpFactory).Dispose();
                    tcpFactory = null;
                    disposedCorrectly = true;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
