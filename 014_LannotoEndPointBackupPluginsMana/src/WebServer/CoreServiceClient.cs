/*
 * Creates the process-wide duplex proxy to the core service over a local named pipe. GetInstance
 * builds it lazily once, wires a CallbackClient for server pushes, and subscribes to callbacks
 * only when a signaler is supplied.
 */
using System;
using System.ServiceModel;
using Lannoto.EndPointBackup.Contracts.Data;
using System.ServiceModel.Channels;
using Lannoto.EndPointBackup.Contracts.Interfaces;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer
{
    public class CoreServiceClient
    {
        public ICoreServiceManager CoreServiceConnectionInstance { get; private set; }
        /// <summary>
        /// Created only once. After that, the arguments of later GetInstance calls have no effect.
        /// </summary>
        private static CoreServiceClient Instance;
        private static readonly object InstanceLock = new object();

        public static ICoreServiceManager GetInstance(ISignalerManager signaler = null, Binding binding = null, string remoteAddress = null)
        {
            // Double-checked locking: the unlocked test skips the lock once the instance exists,
            // and the second test stops two threads from both creating it.
            if (Instance == null)
            {
                lock (InstanceLock)
                {
                    if (Instance == null)
                    {
                        Instance = new CoreServiceClient(signaler, binding, remoteAddress);
                    }
                }
            }

            return Instance.CoreServiceConnectionInstance;
        }

        public CoreServiceClient(ISignalerManager signaler = null, Binding binding = null, string remoteAddress = null)
        {
            // We are using a NamedPipe binding between the Engine and Client
            // NetTcpBinding is not needed since the Engine and Client 
            // can only run on the same system, and we don't 
            // need to advertise an external endpoint.

            binding = new NetNamedPipeBinding()
            {
                MaxBufferSize = Int32.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue
            };

            if (remoteAddress == null)
            {
                remoteAddress = @"net.pipe://localhost/LannotoEndPointBackupManager/CoreService";
            }

            // The cast always succeeds because binding was just assigned a NetNamedPipeBinding.
            // The InstanceContext makes a new CallbackClient the target of server-to-client calls.
            var channel = new DuplexChannelFactory<ICoreServiceManager>(new InstanceContext(new CallbackClient(signaler)), Common.LocalWcf.Binding((NetNamedPipeBinding)binding), Common.LocalWcf.Address(remoteAddress));

            CoreServiceConnectionInstance = channel.CreateChannel();

            // With no signaler, the callbacks would have nowhere to go, so no subscription is
            // made.
            if (signaler != null)
            {
                CoreServiceConnectionInstance.SubscribeToCallback();
            }
        }
    }
}
