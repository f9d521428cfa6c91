using System;
using System.ServiceModel;

namespace Lannoto.SubAgent.Proxy
{
  public delegate void OpenConnectionDelegate<T>(T proxy);

  public class ProxyHelper<T>
  {
    #region Public Methods and Operators

    public void OpenConnection(SubAgentServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, SubAgentServiceClientManager.SubAgentServiceTimeoutType timeoutType = SubAgentServiceClientManager.SubAgentServiceTimeoutType.Medium)
    {
      IClientChannel channel = null;

      ChannelFactory<Interface.ISubAgentService> factoryUsed = null;
      try
      {
        factoryUsed = SubAgentServiceClientManager.GetChannelFactory(connectionDetails, timeoutType);
        channel = (IClientChannel) factoryUsed.CreateChannel();

        if (channel != null)
        {
          channel.Open();

          doWork((T) channel);

          channel.Close();
        }
      }
      catch (CommunicationException ce)
      {
        // In old WCF the CommunicationException can be thrown when the service fails to authenticate.
        // This is fixed in later versions of WCF but still might be thrown when for example the host closes
        // connection during calling a method on a service.
        // Here we'll recognize this case and rethrow it as a MessageSecurityException instead
        //
        if (channel != null)
        {
          channel.Abort();
        }

        if (ce.InnerException is FaultException)
        {
          throw new System.ServiceModel.Security.MessageSecurityException("ALTERR_SUBAGENTPROXY_001", ce);
        }

        // Simply throw the original exception if we can't detect the above case from WCF
        throw;
      }
      catch (TimeoutException)
      {
        if (channel != null)
        {
          channel.Abort();
        }
        //we want these to be rethrown as timeout exceptions handled specially elsewhere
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
        bool disposedCorrectly;
        SubAgentServiceClientManager.SafelyDisposeChannelFactory(factoryUsed, out disposedCorrectly);
      }
    }

    #endregion
  }
}
