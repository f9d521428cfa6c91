/*
 * Opens one WCF client channel of contract T per call, runs the caller's work on it and tears it
 * down whatever happens. OpenConnection gets a channel factory for the connection details from
 * AgentCustomAuthClientManager, opens the channel, hands it to the delegate and closes it. Any
 * failure aborts the channel, is traced and is rethrown, and the finally block hands factory and
 * channel back to the client manager for disposal. A fault reporting a wrong user name or password
 * first deletes the stored backup-agent session data and reloads the connection manager, then
 * surfaces as an AuthenticationException.
 */
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using System;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthProxyHelper<T> : IProxyHelper<T>
    {
        /// <summary>
        /// Mono is detected once per closed generic type, because a generic class keeps separate
        /// static fields for each T. The flag chooses between the plain and the timed open below.
        /// </summary>
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        private readonly IServiceClientManager clientManager;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        private readonly IConnectionManager connectionManager;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// The credential and connection managers are required because the authentication-failure
        /// path uses them. The log provider may be null, since every logging call goes through the
        /// null-conditional operator.
        /// </summary>
        public AgentCustomAuthProxyHelper(IServiceCredentialManagement serviceCredentialManagement, IConnectionManager connectionManager, ILogProvider logProvider = null)
        {
            if (serviceCredentialManagement == null)
            {
                throw new ArgumentNullException("serviceCredentialManagement");
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider;
            this.clientManager = new AgentCustomAuthClientManager(logProvider);
        }

        /// <summary>
        /// timeoutType goes to the client manager together with the details when it picks the
        /// factory. If doWork throws, the channel is aborted rather than closed and the exception
        /// propagates.
        /// </summary>
        public void OpenConnection(IServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Medium, bool skipErrorLogging = false)
        {
            IClientChannel proxy = null;
            ChannelFactory<T> channelFactory = null;

            try
            {
                // Null details make the call return without running doWork. The finally block
                // still runs and hands a null factory and channel to the client manager.
                if (connectionDetails == null)
                {
                    return;
                }

                channelFactory = this.clientManager.GetChannelFactory<T>(connectionDetails, timeoutType);

                proxy = (IClientChannel)channelFactory.CreateChannel();

                if (!OnMono)
                {
                    proxy.Open();
                }
                else
                {
                    // Mono's net.tcp client waits for the service's answer to its preamble without the
                    // open timeout, and Mono's listener can miss a client that connects just as it
                    // starts its next accept (that client then waits until another one connects): under
                    // Mono the binding's open timeout is kept here.
                    var openTimeout = channelFactory.Endpoint.Binding.OpenTimeout;
                    var opening = proxy.BeginOpen(null, null);
                    // WaitOne rejects timeouts above int.MaxValue milliseconds (about 24.8 days),
                    // so larger ones, such as an infinite binding timeout, skip the wait and leave
                    // EndOpen to block. With a one-minute OpenTimeout the wait lasts up to 60000
                    // ms before the TimeoutException, which the handler below turns into an abort.
                    if (openTimeout < TimeSpan.FromMilliseconds(int.MaxValue) && !opening.AsyncWaitHandle.WaitOne(openTimeout))
                    {
                        throw new TimeoutException(string.Format("Opening {0} did not finish within {1}.", channelFactory.Endpoint.Address.Uri, openTimeout));
                    }
                    // EndOpen completes the open and rethrows any error that the asynchronous open
                    // raised.
                    proxy.EndOpen(opening);
                }
                // Close runs only after doWork returns normally; every exception path aborts
                // instead.
                doWork.Invoke((T)proxy);
                proxy.Close();
            }
            catch (CommunicationException ce)
            {
                if (proxy != null)
                {
                    proxy.Abort();
                }

                this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ce);

                // Only a FaultException carried as the inner exception is inspected. Any other
                // CommunicationException is rethrown unchanged after the abort and the trace.
                var faultException = ce.InnerException as FaultException;
                if (faultException != null)
                {
                    var fex = faultException;
                    // The fault text is matched, ignoring case, against this exact message. The
                    // cleanup below runs before the exception is mapped.
                    if (fex.Message.Equals("Incorrect Vellarel Username or Password", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Incorrect Agent Username and Password. Deleting Backup Agent Two Way Session Data");
                            serviceCredentialManagement.DeleteBackupAgentTwoWaySessionData();

                            this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Incorrect Agent Username and Password. Removing the in memory Connection Details");
                            // Reloading the connection manager drops the in-memory connection
                            // details, as the trace above states. Errors from either cleanup step
                            // are traced and swallowed, so the AuthenticationException is still
                            // thrown with the original exception inside.
                            connectionManager.Load();
                        }
                        catch (Exception e)
                        {
                            this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Incorrect Agent Username and Password.", e);
                        }

                        throw new AuthenticationException("ALTERR_BACKUPAGENTPROXY_001", ce);
                    }

                    // A fault whose code has the sub-code InvalidSecurity, compared ignoring case,
                    // becomes a MessageSecurityException. A missing sub-code yields null and does
                    // not match, so other faults fall through to a plain rethrow.
                    if (string.Equals(fex.Code.SubCode?.Name, "InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("ALTERR_BACKUPAGENTPROXY_002", ce);
                    }

                    throw;
                }

                throw;
            }
            catch (TimeoutException ex)
            {
                // The abort also covers a timeout from the Mono open wait, where the channel may
                // still be opening.
                if (proxy != null)
                {
                    proxy.Abort();
                }

                this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);

                throw;
            }
            catch (Exception e)
            {
                if (proxy != null)
                {
                    proxy.Abort();
                }

                this.logProvider?.Trace(this.logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);

                throw;
            }
            finally
            {
                // Runs on success, on failure and on the early return for null details.
                clientManager.SafelyDisposeChannelFactory(channelFactory, proxy, out var disposedProperly);
            }
        }
    }
}
