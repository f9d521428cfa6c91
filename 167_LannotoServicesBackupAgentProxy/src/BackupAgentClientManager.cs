using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.BackupAgent.Interface;

namespace Lannoto.Services.BackupAgent.Proxy
{
    public class BackupAgentClientManager :  IServiceClientManager
    {
        // Under Mono the agent's service runs without security and reliable session (see
        // BackupAgentServiceManager), so the client's binding does the same.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        private readonly ILogProvider logProvider;

        public BackupAgentClientManager(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider;
        }

        public ChannelFactory<T> GetChannelFactory<T>(IServiceConnectionDetails connectionDetails, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {

            var net = new NetTcpBinding();
            switch (timeoutType)
            {
                case ServiceTimeoutType.Short:
                    net.OpenTimeout = connectionDetails.ShortTimeouts.OpenTimeout;
                    net.CloseTimeout = connectionDetails.ShortTimeouts.CloseTimeout;
                    net.SendTimeout = connectionDetails.ShortTimeouts.SendTimeout;
                    net.ReceiveTimeout = connectionDetails.ShortTimeouts.ReceiveTimeout;
                    if (!OnMono) net.ReliableSession.InactivityTimeout = connectionDetails.ShortTimeouts.InactivityTimeout;
                    break;

                case ServiceTimeoutType.Medium:
                    net.OpenTimeout = connectionDetails.MediumTimeouts.OpenTimeout;
                    net.CloseTimeout = connectionDetails.MediumTimeouts.CloseTimeout;
                    net.SendTimeout = connectionDetails.MediumTimeouts.SendTimeout;
                    net.ReceiveTimeout = connectionDetails.MediumTimeouts.ReceiveTimeout;
                    if (!OnMono) net.ReliableSession.InactivityTimeout = connectionDetails.MediumTimeouts.InactivityTimeout;
                    break;

                case ServiceTimeoutType.Long:
                    net.OpenTimeout = connectionDetails.LongTimeouts.OpenTimeout;
                    net.CloseTimeout = connectionDetails.LongTimeouts.CloseTimeout;
                    net.SendTimeout = connectionDetails.LongTimeouts.SendTimeout;
                    net.ReceiveTimeout = connectionDetails.LongTimeouts.ReceiveTimeout;
                    if (!OnMono) net.ReliableSession.InactivityTimeout = connectionDetails.LongTimeouts.InactivityTimeout;
                    break;

                case ServiceTimeoutType.Infinite:
                    net.OpenTimeout = connectionDetails.InfiniteTimeouts.OpenTimeout;
                    net.CloseTimeout = connectionDetails.InfiniteTimeouts.CloseTimeout;
                    net.SendTimeout = connectionDetails.InfiniteTimeouts.SendTimeout;
                    net.ReceiveTimeout = connectionDetails.InfiniteTimeouts.ReceiveTimeout;
                    if (!OnMono) net.ReliableSession.InactivityTimeout = connectionDetails.InfiniteTimeouts.InactivityTimeout;
                    break;

                default:
                    net.OpenTimeout = connectionDetails.CustomTimeouts.OpenTimeout;
                    net.CloseTimeout = connectionDetails.CustomTimeouts.CloseTimeout;
                    net.SendTimeout = connectionDetails.CustomTimeouts.SendTimeout;
                    net.ReceiveTimeout = connectionDetails.CustomTimeouts.ReceiveTimeout;
                    if (!OnMono) net.ReliableSession.InactivityTimeout = connectionDetails.CustomTimeouts.InactivityTimeout;
                    break;
            }

            net.Security.Mode = OnMono ? SecurityMode.None : SecurityMode.Message;
            net.Security.Message.ClientCredentialType = MessageCredentialType.UserName;

            //Message size limit exceeded error inside the WCF layer.
            //Reproducible on customer's sytems. Original value is 65536. The exact numbers
            //were not used to give some additional buffer to the maximum message size.
            //Value found by trial and error. Higher value than 16777216. Ultimate value
            //likely dependant on product and function
            net.MaxReceivedMessageSize = 20971520;

            //Maximum allowed size of virtual machine configuration. Value derived from documentation:
            //http://msdn.microsoft.com/en-us/library/ms410790(v=vs.110).aspx
            net.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            //Maximum allowed number of resources per virtual machine configuration.
            //Currently used to supply CPU cap percentage limit, IOPS limit, network
            //bandwidth percentage, chained checkpoints setting, etc.
            //Max 5-6-7 resources per VM on Hyper-V
            //Allow a bit extra.
            net.ReaderQuotas.MaxArrayLength = 2097152;

            var address =
                new Uri(
                    "net.tcp://" + connectionDetails.ServerAddress + ":" + connectionDetails.ServerPort + "/" +
                     connectionDetails.ServerWcfChannelName);
            var endpoint = new EndpointAddress(address, Base.Security.CertificateGenerator.CreateDnsIdentity(Base.Security.CertificateGenerator.Names.BackupAgent));
            // Mono's net.tcp always adds a transaction flow element, whose factory leaves a completed
            // TransactionScope on the thread that closes it (Transaction.Current then throws there, and
            // SQLite reads it on every open); nothing here flows transactions, so Mono goes without it.
            Binding binding = net;
            if (OnMono) { var custom = new CustomBinding(net); custom.Elements.Remove<TransactionFlowBindingElement>(); binding = custom; }
            var tcpFactory = new ChannelFactory<T>(binding, endpoint);

            foreach (OperationDescription op in tcpFactory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Base.Utilities.Wcf.WcfHelper.GetMaxItemsInObjectGraph();
                }
            }

            if (tcpFactory.Credentials == null)
            {
                return tcpFactory;
            }

            tcpFactory.Credentials.UserName.UserName = connectionDetails.Username;
            tcpFactory.Credentials.UserName.Password = connectionDetails.Password;

            tcpFactory.Credentials.ClientCertificate.Certificate =
                Base.Security.CertificateGenerator.GetCertificate(Base.Security.CertificateGenerator.Names.BackupAgent, false);            
            tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;

            tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode =
                System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            return tcpFactory;
        }

        public void SafelyDisposeChannelFactory<T>(ChannelFactory<T> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly)
        {
            disposedCorrectly = false;

            try
            {
                tcpProxy?.Dispose();
            }
            catch (Exception ex)
            {
                logProvider?.Trace(
                    logProvider?.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }


            try
            {
                if (tcpFactory == null)
                {
                    return;
                }

                tcpFactory.Close();
                ((IDisposable)tcpFactory).Dispose();
                disposedCorrectly = true;
            }
            catch (Exception ex)
            {
                logProvider?.Trace(
                    logProvider?.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }
        }
    }
}
