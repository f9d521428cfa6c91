/*
 * Stands in for connection registration: it sets the out session data to a new
 * SubAgentServiceSessionData and returns a new SubAgentServiceReturn without reading any
 * parameter.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Proxy.Proxies
{
  public static class ConnectionManagementProxy
  {
    public static SubAgentServiceReturn RegisterConnection(SubAgentServiceConnectionDetails connectionDetails, string clientProtocolVersion, string oldSessionToken, out SubAgentServiceSessionData agentServiceSessionData, ILogProvider logProvider = null)
    {
      agentServiceSessionData = new SubAgentServiceSessionData();
      return new SubAgentServiceReturn();
    }
  }
}
