using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lannoto.Base.Utilities.Wcf;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// The core service's local channel, between the service's plugins and its UI. Mono's WCF has
    /// no duplex named-pipe channel, so under Mono the same contract runs over net.tcp on the
    /// loopback address, on the port of the "pipe_port" app setting.
    /// </summary>
    public static class LocalWcf
    {
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        public static Binding Binding(NetNamedPipeBinding pipe)
        {
            if (!OnMono)
                return pipe;
            var tcp = new CustomBinding(new NetTcpBinding(SecurityMode.None)
            {
                MaxBufferSize = pipe.MaxBufferSize,
                ReceiveTimeout = pipe.ReceiveTimeout,
                MaxReceivedMessageSize = pipe.MaxReceivedMessageSize
            });
            tcp.Elements.Insert(0, new CallbackReplies());
            return tcp;
        }

        public static string Address(string pipeAddress) => !OnMono ? pipeAddress
            : pipeAddress.Replace("net.pipe://localhost", "net.tcp://127.0.0.1:" + ConfigurationManager.AppSettings["pipe_port"]);
    }
}
