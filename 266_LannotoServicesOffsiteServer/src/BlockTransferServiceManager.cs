/*
 * Hosts the block transfer WCF service on a net.tcp base address built from the connection
 * details' server address and port. Each BuildService overload creates the ServiceHost, either
 * around an existing object or from a type that WCF instantiates, and then passes it to
 * Initialize. Initialize adds throttling and one buffered TCP endpoint for IBlockTransferService
 * with security mode None, then opens the host. Callers get back a host that is already listening
 * and must close it themselves.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Lannoto.Contracts.OffsiteServer.Data.BlockTransfer;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;

namespace Lannoto.Services.OffsiteServer
{
    public static class BlockTransferServiceManager
    {
        #region SINGLETON

        /// <summary>
        /// With the instance-based constructor, WCF sends every call to this one object. WCF
        /// requires such a service type to be marked for single instancing, or opening the host
        /// fails.
        /// </summary>
        public static ServiceHost BuildService(
            object singletonInstance,
            int maxConcurrentSessions,
            int maxConcurrentCalls,
            int maxConcurrentInstances,
            BlockTransferConnectionDetails connectionDetails)
        {
            var serviceHost = new ServiceHost(
                singletonInstance,
                new[] { new System.Uri($"net.tcp://{connectionDetails.ServerAddress}:{connectionDetails.Port}") });

            Initialize(
                serviceHost,
                maxConcurrentSessions,
                maxConcurrentCalls,
                maxConcurrentInstances,
                connectionDetails);

            return serviceHost;
        }

        /// <summary>
        /// Here WCF creates handler objects from the type, following that type's own instancing
        /// settings.
        /// </summary>
        public static ServiceHost BuildService(
            System.Type handlerClass,
            int maxConcurrentSessions,
            int maxConcurrentCalls,
            int maxConcurrentInstances,
            BlockTransferConnectionDetails connectionDetails)
        {
            var serviceHost = new ServiceHost(
                handlerClass,
                new[] { new System.Uri($"net.tcp://{connectionDetails.ServerAddress}:{connectionDetails.Port}") });

            Initialize(
                serviceHost,
                maxConcurrentSessions,
                maxConcurrentCalls,
                maxConcurrentInstances,
                connectionDetails);

            return serviceHost;
        }

        #endregion

        /// <summary>
        /// The throttling behaviour and the endpoint must be in place before Open, because a
        /// ServiceHost's description cannot change once the host is open.
        /// </summary>
        private static void Initialize(
            ServiceHost service,
            int maxConcurrentSessions,
            int maxConcurrentCalls,
            int maxConcurrentInstances,
            BlockTransferConnectionDetails connectionDetails)
        {
            var throttlingBehavior = new ServiceThrottlingBehavior
            {
                MaxConcurrentSessions = maxConcurrentSessions,
                MaxConcurrentInstances = maxConcurrentInstances,
                MaxConcurrentCalls = maxConcurrentCalls
            };

            // Adding a second ServiceThrottlingBehavior to the same host throws, so Initialize
            // must run only once per host.
            service.Description.Behaviors.Add(throttlingBehavior);

            // In buffered mode WCF requires MaxBufferSize to equal MaxReceivedMessageSize, so the
            // two connection detail values must match. The array and string reader quotas are
            // lifted to Int32.MaxValue, so payload size is bounded only by those two settings.
            var netTcpBinding = new NetTcpBinding
            {
                OpenTimeout = connectionDetails.OpenTimeout,
                CloseTimeout = connectionDetails.CloseTimeout,
                SendTimeout = connectionDetails.SendTimeout,
                ReceiveTimeout = connectionDetails.ReceiveTimeout,
                ReaderQuotas =
                {
                    MaxArrayLength = System.Int32.MaxValue,
                    MaxStringContentLength = System.Int32.MaxValue
                },
                TransferMode = TransferMode.Buffered,
                MaxBufferSize = connectionDetails.MaxBufferSize,
                MaxReceivedMessageSize = connectionDetails.MaxReceivedMessageSize,
                Security =
                {
                    Mode = SecurityMode.None
                },
            };

            // A relative WcfChannelName is appended to the base address, which is built from
            // ServerAddress and Port.
            service.AddServiceEndpoint(
                typeof(IBlockTransferService),
                netTcpBinding,
                connectionDetails.WcfChannelName);

            // Any exception from Open reaches the caller of BuildService, so no host is returned.
            service.Open();
        }
    }
}
