/*
 * Opens a WCF channel to the offsite server control service, hands it to the caller's delegate,
 * then closes it, with each attempt run through a ProxyClientRetry built from the given config and
 * logger. The channel factory comes from ControlChannelClientFactory, keyed by connection details
 * and timeout type. The channel is cast to T, so T must be a contract type the channel implements.
 * On failure the channel is aborted instead of closed, and some fault subcodes are turned into
 * authentication or message-security exceptions. The factory and channel are always passed to the
 * factory's disposal helper at the end.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Data;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Providers.OffsiteServer.Client.ClientFactories;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using System;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public class OffsiteServerProxyHelper<T>
    {
        /// <summary>
        /// Created once per helper from the constructor arguments and reused by every
        /// OpenConnection call.
        /// </summary>
        private ProxyClientRetry proxyRetry;

        public OffsiteServerProxyHelper(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
        {
            this.proxyRetry = new ProxyClientRetry(proxyClientConfig, logProvider);
        }

        public void OpenConnection(ControlConnectionDetails connectionDetails, ControlOpenConnectionDelegate<T> doWork,
            string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {
            // The whole open-work-close sequence runs inside the lambda, so a new factory and
            // channel are obtained each time Execute invokes it.
            proxyRetry.Execute(() => OpenConnectionLogic(connectionDetails, doWork, channelFactoryGuid, timeoutType));
        }

        private void OpenConnectionLogic(ControlConnectionDetails connectionDetails, ControlOpenConnectionDelegate<T> doWork,
            string channelFactoryGuid, ServiceTimeoutType timeoutType)
        {
            IClientChannel channel = null;
            ChannelFactory<Contracts.OffsiteServer.Service.Interfaces.IOffsiteServerService> factory = null;

            try
            {
                factory = ControlChannelClientFactory.GetChannelFactory(connectionDetails, timeoutType);
                channel = (IClientChannel)factory.CreateChannel();

                if (channel != null)
                {
                    channel.Open();
                    // A failed cast to T, or an exception thrown by doWork, skips Close and lands
                    // in the catch blocks below, where the channel is aborted.
                    doWork.Invoke((T)channel);
                    channel.Close();
                }
            }
            catch (CommunicationException commEx)
            {
                if (channel != null)
                {
                    // Abort rather than Close, because Close on a faulted WCF channel throws and
                    // would hide the original exception.
                    channel.Abort();
                }

                if (commEx.InnerException is FaultException)
                {
                    var fEx = commEx.InnerException as FaultException;
                    // SubCode can be null; the null-conditional then yields null, string.Equals
                    // returns false and the code falls through to the next check.
                    if (string.Equals(fEx.Code.SubCode?.Name, "FailedAuthentication", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AuthenticationException("ALTERR_AGENTPROXY_001", commEx);
                    }

                    if (string.Equals(fEx.Code.SubCode?.Name, "InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("ALTERR_AGENTPROXY_002", commEx);
                    }
                    else
                    {
                        // A fault with any other subcode is rethrown unchanged, keeping its
                        // original stack trace.
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            catch (TimeoutException)
            {
                if (channel != null)
                {
                    channel.Abort();
                }

                throw;
            }
            catch (Exception)
            {
                if (channel != null)
                {
                    channel.Abort();
                }

                throw;
            }
            finally
            {
                // Runs after success and after any exception; factory and channel may still be
                // null here if GetChannelFactory or CreateChannel threw.
                ControlChannelClientFactory.SafelyDisposeChannelFactory(factory, channel, out bool _);
            }
        }
    }
}
