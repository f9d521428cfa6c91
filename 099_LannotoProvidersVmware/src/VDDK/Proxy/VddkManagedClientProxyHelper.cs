/*
 * Opens a WCF named-pipe channel of contract T to the local VDDK managed process, hands it to the
 * caller's delegate, and closes it afterwards. The address comes from the details' ServerAddress
 * and ServerWcfChannelName. When anything fails, the channel and factory are aborted, the error is
 * traced unless suppressed, and the exception is rethrown.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Providers.Vmware.Vddk.Proxy
{
    /// <summary>
    /// Opens a channel to the VDDK managed process over a named pipe on this machine, at
    /// net.pipe://{ServerAddress}/Lannoto.Apps.VddkManagedProcess/{endpoint identifier}, runs
    /// doWork on it and closes it; on a failure the channel is aborted and the error rethrown.
    /// </summary>
    public class VddkManagedClientProxyHelper<T> : IProxyHelper<T>
    {
        private const string BaseAddress = "net.pipe://{0}/Lannoto.Apps.VddkManagedProcess/{1}";

        private readonly ILogProvider logProvider;

        public VddkManagedClientProxyHelper(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }

        public void OpenConnection(IServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Medium, bool skipErrorLogging = false)
        {
            if (connectionDetails == null)
                throw new ArgumentNullException(nameof(connectionDetails));

            // No transport security on the pipe; large messages are allowed, and ReceiveTimeout is
            // set to the maximum.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = timeoutType == ServiceTimeoutType.OnConnect || timeoutType == ServiceTimeoutType.Short ? TimeSpan.FromMinutes(1) : TimeSpan.FromHours(1)
            };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;

            var address = new EndpointAddress(string.Format(BaseAddress, connectionDetails.ServerAddress, connectionDetails.ServerWcfChannelName));
            ChannelFactory<T> channelFactory = null;
            IClientChannel channelProxy = null;

            try
            {
                channelFactory = new ChannelFactory<T>(binding, address);
                // The WCF proxy also implements IClientChannel, which gives access to Open, Close
                // and Abort.
                channelProxy = (IClientChannel)channelFactory.CreateChannel();
                channelProxy.Open();

                // An exception thrown inside doWork goes to the catch below, so the channel is
                // aborted instead of closed.
                doWork((T)channelProxy);

                // Closing happens only on success; a graceful Close on a faulted channel would
                // throw again.
                channelProxy.Close();
                channelFactory.Close();
            }
            catch (Exception ex)
            {
                // Abort tears down at once without a graceful close; either object is still null
                // if the failure came before it was created.
                channelProxy?.Abort();
                channelFactory?.Abort();
                if (!skipErrorLogging)
                    logProvider?.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                // Rethrow keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
