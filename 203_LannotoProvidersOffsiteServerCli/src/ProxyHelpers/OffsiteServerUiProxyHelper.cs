/*
 * Opens a WCF channel of contract type T to the offsite server UI service, attaches the caller's
 * session token as a message header, hands the channel to the caller's delegate, then closes it.
 * Unlike the control helper, it has no retry wrapper and keeps no state between calls. On failure
 * the channel is aborted, not closed. Credential failures are recognised either from the inner
 * exception's message text or from the fault subcode, and are rethrown as authentication or
 * message-security exceptions. The factory and channel are always released through
 * UiServiceClientFactory's disposal helper.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using ServiceTimeoutType = Lannoto.Obs.SharedContracts.Service.Data.Connection.ServiceTimeoutType;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Providers.OffsiteServer.Client.ClientFactories;
using System;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public class OffsiteServerUiProxyHelper<T>
    {
        public void OpenConnection(UiConnectionDetails connectionDetails, UiOpenConnectionDelegate<T> doWork,
            string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {
            IClientChannel channel = null;
            ChannelFactory<T> factory = null;

            try
            {
                factory = UiServiceClientFactory<T>.GetChannelFactory(connectionDetails, timeoutType);
                channel = (IClientChannel)factory.CreateChannel();

                if (channel != null)
                {
                    // The scope makes this channel's operation context current, so headers added
                    // below go with the outgoing messages sent inside doWork; the scope ends only
                    // after Close.
                    using (new OperationContextScope(channel))
                    {
                        // add the session token header to send it with each message
                        if (!string.IsNullOrEmpty(connectionDetails.SessionToken))
                        {
                            // A null or empty token adds no header, and the calls go out without
                            // one.
                            MessageHeader<string> sessionToken = new MessageHeader<string>(connectionDetails.SessionToken);
                            OperationContext.Current.OutgoingMessageHeaders.Add(
                                sessionToken.GetUntypedHeader("SessionToken", "OffsiteServerUiService")
                            );
                        }

                        channel.Open();
                        doWork.Invoke((T)channel);
                        channel.Close();
                    }
                }
            }
            catch (CommunicationException commEx)
            {
                if (channel != null)
                {
                    channel.Abort();
                }

                // Check for the unhelpful error we get when passing the wrong credentials.
                if (commEx.InnerException != null &&
                    commEx.InnerException.Message.ToLower().Contains("invalid") &&
                    commEx.InnerException.Message.ToLower().Contains("credential"))
                {
                    // The message is lowercased before matching, so an inner message such as
                    // "Invalid Credential" matches. This check runs before the fault subcode
                    // checks, so such a fault is thrown as an AuthenticationException with code
                    // 002.
                    throw new AuthenticationException("ALTERR_AGENTPROXY_002", commEx);
                }

                if (commEx.InnerException is FaultException)
                {
                    var fEx = commEx.InnerException as FaultException;
                    // SubCode is null-checked first, because reading Name on a null SubCode would
                    // throw a NullReferenceException from inside this catch block.
                    if (fEx.Code.SubCode != null && fEx.Code.SubCode.Name.Equals("FailedAuthentication", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AuthenticationException("ALTERR_AGENTPROXY_001", commEx);
                    }

                    if (fEx.Code.SubCode != null && fEx.Code.SubCode.Name.Equals("InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("ALTERR_AGENTPROXY_002", commEx);
                    }
                    else
                    {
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
                // Timeouts are rethrown unchanged after the abort; only CommunicationException is
                // turned into other exception types.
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
                // Runs on every path; factory and channel may be null if creating either one
                // failed.
                UiServiceClientFactory<T>.SafelyDisposeChannelFactory(factory, channel, out bool _);
            }
        }
    }
}
