/*
 * Opens a WCF channel to the agent service, runs caller-supplied work on it, and then tears the
 * channel and its factory down. The factory comes from AgentServiceClientManager for the given
 * connection details and timeout type. The channel is cast to T for the callback, so T must be a
 * type the created channel implements. On any failure the channel is aborted. Faults whose subcode
 * marks failed authentication or invalid security are wrapped in typed exceptions, and all other
 * exceptions are rethrown unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using Lannoto.Agent.Interface;
using System.Security.Authentication;

namespace Lannoto.Agent.Proxy
{
    public delegate void OpenConnectionDelegate<T>(T proxy);

    public class ProxyHelper<T>
    {
        public void OpenConnection(
            AgentServiceConnectionDetails connectionDetails,
            OpenConnectionDelegate<T> doWork,
            string channelFactoryGuid = null,
            AgentServiceClientManager.AgentServiceTimeoutType timeoutType = AgentServiceClientManager.AgentServiceTimeoutType.Medium)
        {
            IClientChannel proxy = null;
            ChannelFactory<IAgentService> tcpFactory = null;

            try
            {
                tcpFactory = AgentServiceClientManager.GetChannelFactory(connectionDetails, timeoutType);

                // WCF channel proxies implement both the service contract and IClientChannel,
                // which is what lets this cast succeed.
                proxy = (IClientChannel)tcpFactory.CreateChannel();

                if (proxy != null)
                {
                    proxy.Open();
                    doWork((T)proxy);
                    // Close is only reached if doWork returns normally; any exception skips it and
                    // goes to the Abort in a catch block.
                    proxy.Close();
                }
            }
            catch (CommunicationException commEx)
            {
                // Abort is used instead of Close because a channel that has failed cannot complete
                // a graceful close.
                if (proxy != null) { proxy.Abort(); }

                if (commEx.InnerException is FaultException)
                {
                    var faultEx = commEx.InnerException as FaultException;

                    // A fault with no subcode yields null here, matches neither name, and falls
                    // through to the plain rethrow.
                    if (string.Equals(faultEx.Code.SubCode?.Name, "FailedAuthentication", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AuthenticationException("ALTERR_AGENTPROXY_001", commEx);
                    }
                    else if (string.Equals(faultEx.Code.SubCode?.Name, "InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("ALTERR_AGENTPROXY_002", commEx);
                    }
                    else
                        throw;
                }
                else
                    throw;
            }
            catch (TimeoutException)
            {
                if (proxy != null) { proxy.Abort(); }
                throw;
            }
            catch (Exception)
            {
                if (proxy != null) { proxy.Abort(); }
                throw;
            }
            finally
            {
                bool disposedCorrectly;
                // Runs on both success and failure, so the factory is released even after a
                // rethrow.
                AgentServiceClientManager.SafelyDisposeChannelFactory(tcpFactory, proxy, out disposedCorrectly);
            }
        }
    }
}
