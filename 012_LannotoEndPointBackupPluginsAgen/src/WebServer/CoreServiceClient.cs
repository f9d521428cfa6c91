/*
 * Holds one process-wide duplex named-pipe channel to the local core service. GetInstance creates
 * the client on its first call and afterwards returns the same channel, so the arguments of that
 * first call fix the signaler and address for the life of the process. The constructor builds the
 * channel and, when it has a signaler, subscribes to callbacks so they flow through
 * CallbackClient.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer
{
    public class CoreServiceClient
    {
        public ICoreServiceAgent CoreServiceConnectionInstance { get; private set; }

        private static readonly object InstanceLock = new object();

        private static CoreServiceClient Instance;

        public static ICoreServiceAgent GetInstance(ISignalerAgent signaler = null, Binding binding = null, string remoteAddress = null)
        {
            if (Instance == null)
            {
                lock (InstanceLock)
                {
                    // The second check inside the lock stops two threads that both saw null from
                    // each building a channel.
                    if (Instance == null)
                    {
                        Instance = new CoreServiceClient(signaler, binding, remoteAddress);
                    }
                }
            }

            return Instance.CoreServiceConnectionInstance;
        }

        public CoreServiceClient(ISignalerAgent signaler = null, Binding binding = null, string remoteAddress = null)
        {
            // Maximum message sizes and an unlimited receive timeout let large messages through
            // and keep an idle channel from timing out.
            binding = new NetNamedPipeBinding()
            {
                MaxBufferSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
            };

            if (remoteAddress == null)
            {
                remoteAddress = "net.pipe://localhost/LannotoEndPointBackupAgent/CoreService";
            }

            var callbackClient = new CallbackClient(signaler);

            var duplexFactory =
               new DuplexChannelFactory<ICoreServiceAgent>(new InstanceContext(callbackClient), Common.LocalWcf.Binding((NetNamedPipeBinding)binding), Common.LocalWcf.Address(remoteAddress));

            CoreServiceConnectionInstance = duplexFactory.CreateChannel();

            if (signaler != null)
            {
                CoreServiceConnectionInstance.SubscribeToCallback();
            }
        }
    }
}
