/*
 * Keeps one replication data WCF client for the life of the helper and opens a short-lived channel
 * from its factory for each unit of work. The constructor builds the client from the connection
 * details. OpenConnection creates, opens and closes a channel around the callback and maps
 * authentication and security faults. Dispose closes the client. Each channel is disposed after
 * its call, while the factory is reused until the helper is disposed.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using System;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public class OffsiteServerReplicationDataProxyHelper<T> : IDisposable
    {
        private ChannelFactory<IReplicationDataService> channelFactory;
        private ReplicationDataWcfClient wcfClient;

        public OffsiteServerReplicationDataProxyHelper(ReplicationDataConnectionDetails connectionDetails)
        {
            // ServerPort.Value is read without a check, so the details must carry a port.
            this.wcfClient = new ReplicationDataWcfClient(
                "ReplicationDataService",
                connectionDetails.ServerAddress,
                connectionDetails.UserName,
                connectionDetails.Password,
                connectionDetails.ServerPort.Value);
            // The factory is kept in a field so that every OpenConnection call creates its channel
            // from the same factory.
            this.channelFactory = this.wcfClient.ChannelFactory;
        }

        public void Dispose()
        {
            try
            {
                // Any exception from Close or Dispose is swallowed, and finally clears the field,
                // so a second Dispose finds null and does nothing.
                this.wcfClient?.Close();
                ((IDisposable)this.wcfClient)?.Dispose();
            }
            catch
            {
            }
            finally
            {
                this.wcfClient = null;
            }
        }


        public void OpenConnection(Action<T> doWork)
        {
            IClientChannel channel = null;

            try
            {
                channel = (IClientChannel)this.channelFactory.CreateChannel();

                if (channel != null)
                {
                    channel.Open();
                    doWork((T)channel);
                    channel.Close();
                }
            }
            catch(CommunicationException commEx)
            {
                channel?.Abort();

                if (commEx.InnerException is FaultException)
                {
                    var fEx = commEx.InnerException as FaultException;
                    // The null-conditional checks let a fault with no code or subcode fall through
                    // to the plain rethrow rather than raise NullReferenceException.
                    if (fEx.Code?.SubCode?.Name != null)
                    {
                        if (fEx.Code.SubCode.Name.Equals("FailedAuthentication", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new AuthenticationException("ALTERR_AGENTPROXY_001", commEx);
                        }

                        if (fEx.Code.SubCode.Name.Equals("InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new MessageSecurityException("ALTERR_AGENTPROXY_002", commEx);
                        }
                    }
                }

                // Anything not mapped above, including faults with other subcodes, is rethrown
                // unchanged.
                throw;
            }
            catch(TimeoutException)
            {
                channel?.Abort();

                throw;
            }
            catch(Exception)
            {
                channel?.Abort();

                throw;
            }
            finally
            {
                try
                {
                    // The channel is disposed on every path, and errors from disposing are ignored
                    // so they cannot replace the exception already being thrown.
                    channel?.Dispose();
                    channel = null;
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
