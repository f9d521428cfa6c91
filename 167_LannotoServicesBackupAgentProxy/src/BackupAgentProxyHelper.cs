/*
 * Opens a WCF client channel to the service described by the connection details, passes it to the
 * caller's delegate, then closes it. The channel factory comes from the client manager built in
 * the constructor. Under the Mono runtime, opening is asynchronous and bounded by the binding's
 * open timeout. Any failure aborts the channel, is traced when a log provider exists, and is
 * rethrown, with two fault cases mapped to specific exception types. The finally block always
 * hands the factory and channel to the client manager for disposal.
 */
using System;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;

using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Services.BackupAgent.Proxy
{
    public class BackupAgentProxyHelper<T> : IProxyHelper<T>
    {
        /// <summary>
        /// Mono is detected by whether the Mono.Runtime type can be loaded, and this is checked
        /// once per closed generic type.
        /// </summary>
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        private readonly IServiceClientManager clientManager;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// logProvider may be null, because every logging call below uses the null-conditional
        /// operator.
        /// </summary>
        public BackupAgentProxyHelper(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider;
            clientManager = new BackupAgentClientManager(logProvider);
        }

        public void OpenConnection(IServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Medium, bool skipErrorLogging = false)
        {  
            IClientChannel channelProxy = null;
            ChannelFactory<T> channelFactory = null;

            try
            {
                channelFactory = clientManager.GetChannelFactory<T>(connectionDetails, timeoutType);
                channelProxy = (IClientChannel)channelFactory.CreateChannel();

                // A null channel returns without calling doWork, but the finally block still runs.
                if (channelProxy == null)
                {
                    return;
                }

                if (!OnMono)
                {
                    channelProxy.Open();
                }
                else
                {
                    // Mono's net.tcp client waits for the service's answer to its preamble without the
                    // open timeout, and Mono's listener can miss a client that connects just as it
                    // starts its next accept (that client then waits until another one connects): under
                    // Mono the binding's open timeout is kept here.
                    var openTimeout = channelFactory.Endpoint.Binding.OpenTimeout;
                    var opening = channelProxy.BeginOpen(null, null);
                    // An infinite binding timeout (TimeSpan.MaxValue) exceeds int.MaxValue
                    // milliseconds, which WaitOne rejects, so the wait is skipped and EndOpen
                    // blocks instead. A one-minute timeout is 60000 ms, so WaitOne waits for it.
                    if (openTimeout < TimeSpan.FromMilliseconds(int.MaxValue) && !opening.AsyncWaitHandle.WaitOne(openTimeout))
                    {
                        throw new TimeoutException(string.Format("Opening {0} did not finish within {1}.", channelFactory.Endpoint.Address.Uri, openTimeout));
                    }
                    // EndOpen rethrows any error raised while opening.
                    channelProxy.EndOpen(opening);
                }

                doWork((T)channelProxy);

                // Close runs only if doWork returns normally; exceptions from doWork reach the
                // catch blocks.
                channelProxy.Close();
            }
            catch (CommunicationException ex)
            {
                // Abort is used instead of Close because a faulted channel cannot be closed
                // gracefully.
                channelProxy?.Abort();
                logProvider?.Trace(
                    logProvider?.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                FaultException faultException = ex.InnerException as FaultException;
                if (faultException != null)
                {
                    FaultException fe = faultException;

                    // This is an exact, case-sensitive match against the constant, while the
                    // SubCode check below ignores case. Both keep the original exception as the
                    // inner exception.
                    if (faultException.Message.Equals(ProxyException.IncorrectLannotoUsernameOrPassword))
                    {
                        throw new AuthenticationException("VELVOLOR_BACKUPAGENTPROXY_001", ex);
                    }

                    if (string.Equals(fe.Code.SubCode?.Name, "InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("VELVOLOR_BACKUPAGENTPROXY_002", ex);
                    }
                }
                // A fault matching neither check is rethrown with its stack trace intact.
                throw;
            }
            catch (TimeoutException ex)
            {
                // TimeoutException is not a CommunicationException, so the Mono open timeout
                // thrown above lands here.
                channelProxy?.Abort();
                logProvider?.Trace(
                    logProvider?.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }
            catch (Exception ex)
            {
                channelProxy?.Abort();
                logProvider?.Trace(
                    logProvider?.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                throw;
            }
            finally
            {
                // channelFactory is still null here if GetChannelFactory threw.
                clientManager.SafelyDisposeChannelFactory(channelFactory, channelProxy, out _);
            }
        }
    }
}
