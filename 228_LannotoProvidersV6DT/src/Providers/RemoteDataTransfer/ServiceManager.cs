using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
    /// <summary>
    /// Class for Starting and Stopping Remote Data Transfer Servers
    /// </summary>
    public class ServiceManager : IRemoteDataTransferServiceManager
    {
        /// <summary>
        /// Initiate an instance of the Service and open it.
        /// </summary>
        /// <param name="HandlerClass">The class for instantiating the Communication Interface. 
        /// Must have an empty constructor and must Implement IRemoteDataTransferServer</param>
        /// <param name="maxConcurrentSessions">Max Sessions</param>
        /// <param name="maxConcurrentCalls">Max Calls</param>
        /// <param name="maxConcurrentInstances">Max Instances</param>
        /// <param name="connectionDetails">The Connection Details Model for specifying Port, Channel Name, Buffer sizes etc.
        /// Use preconfigured Connection Details Model preferably.</param>
        public ServiceHost InitiateService(Type HandlerClass, int maxConcurrentSessions, int maxConcurrentCalls, int maxConcurrentInstances, RemoteDataTransferConnectionDetails connectionDetails)
        {
            // The base address is net.tcp, and the endpoint below is added under WcfChannelName
            // relative to it.
            ServiceHost result = new ServiceHost(HandlerClass, new Uri(string.Format("net.tcp://{0}:{1}", connectionDetails.ServerAddress, connectionDetails.Port)));
            Initialize(result, maxConcurrentSessions, maxConcurrentCalls, maxConcurrentInstances, connectionDetails);
            return result;
        }

        /// <summary>
        /// Initiate an instance of the Service and open it.
        /// </summary>
        /// <param name="SingletonInstance">An instance of a class which Implements IRemoteDataTransferServer</param>
        /// <param name="maxConcurrentSessions">Max Sessions</param>
        /// <param name="maxConcurrentCalls">Max Calls</param>
        /// <param name="maxConcurrentInstances">Max Instances</param>
        /// <param name="connectionDetails">The Connection Details Model for specifying Port, Channel Name, Buffer sizes etc.
        /// Use preconfigured Connection Details Model preferably.</param>
        public ServiceHost InitiateService(object SingletonInstance, int maxConcurrentSessions, int maxConcurrentCalls, int maxConcurrentInstances, RemoteDataTransferConnectionDetails connectionDetails)
        {
            // Hosting a given instance only works if its ServiceBehavior uses
            // InstanceContextMode.Single, as RemoteTransferServer does.
            ServiceHost result = new ServiceHost(SingletonInstance, new Uri(string.Format("net.tcp://{0}:{1}", connectionDetails.ServerAddress, connectionDetails.Port)));
            Initialize(result, maxConcurrentSessions, maxConcurrentCalls, maxConcurrentInstances, connectionDetails);
            return result;
        }

        /// <summary>
        /// Opens the host before returning, so callers get a host that is already listening and
        /// must close it themselves.
        /// </summary>
        private void Initialize(ServiceHost service, int maxConcurrentSessions, int maxConcurrentCalls, int maxConcurrentInstances, RemoteDataTransferConnectionDetails connectionDetails)
        {
            // service throttling behavior defining maximum concurrent sessions, calls and instances
            ServiceThrottlingBehavior st = new ServiceThrottlingBehavior();
            st.MaxConcurrentSessions = maxConcurrentSessions;
            st.MaxConcurrentInstances = maxConcurrentInstances;
            st.MaxConcurrentCalls = maxConcurrentCalls;
            service.Description.Behaviors.Add(st);

            TcpTransportBindingElement tcpElement = new TcpTransportBindingElement();
            // Streamed mode lets large messages pass without buffering them whole. In Buffered
            // mode, WCF requires MaxBufferSize to equal MaxReceivedMessageSize.
            if (connectionDetails.StreamedTransfer)
            {
                tcpElement.TransferMode = TransferMode.Streamed;
            }
            else
            {
                tcpElement.TransferMode = TransferMode.Buffered;
            }
            tcpElement.MaxBufferSize = connectionDetails.MaxBufferSize;
            tcpElement.MaxReceivedMessageSize = connectionDetails.MaxReceivedMessageSize;
            tcpElement.ConnectionBufferSize = connectionDetails.ConnectionBufferSize;
            tcpElement.MaxOutputDelay = connectionDetails.MaxOutputDelay;
            BinaryMessageEncodingBindingElement binaryEncoding = new BinaryMessageEncodingBindingElement();

            // Encoding must come before transport in the element list; WCF requires the transport
            // element last.
            CustomBinding binding = new CustomBinding(new BindingElement[] { binaryEncoding, tcpElement });
            binding.OpenTimeout = connectionDetails.OpenTimeout;
            binding.CloseTimeout = connectionDetails.CloseTimeout;
            binding.SendTimeout = connectionDetails.SendTimeout;
            binding.ReceiveTimeout = connectionDetails.ReceiveTimeout;
            service.AddServiceEndpoint(typeof(IRemoteDataTransferServer), binding, connectionDetails.WcfChannelName);

            // Opening throws if the port is in use or the binding values conflict, and the host is
            // left unopened.
            service.Open();

        }

    }
}
