/*
 * Turns a stored connection into the details the agent service needs, adding the current session
 * token from the shared session instance. Server address, port and credentials are copied only for
 * explicit connections; other connection types are marked as using integrated Windows security
 * instead.
 */
namespace Lannoto.UI.Service.Mappers
{
    using System;
    using System.Globalization;

    using Lannoto.Agent.Proxy;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface.Dto;

    public static class AgentConnectionMapper
    {
        public static AgentServiceConnectionDetails Map(
            ConnectionBrief connection)
        {
            var result = new AgentServiceConnectionDetails
                             {
                                 SessionToken =
                                     Session.Instance.SessionToken,
                                 Domain = connection.Domain,
                                 UserName = connection.Username
                             };

            // Only explicit connections carry an address, port and credential choice; the other
            // branch leaves them unset.
            if (connection.Type == ConnectionType.ExplicitConnection)
            {
                result.ServerAddress = connection.ServerAddress;
                // The port is formatted with the invariant culture so the text does not depend on
                // the current culture.
                result.ServerPort = connection.ServerPort.ToString(
                    CultureInfo.InvariantCulture);

                result.UseIntegratedWindowsSecurity =
                    connection.UseIntegratedWindowsSecurity;

                // A password is copied only when Windows security is off.
                if (!result.UseIntegratedWindowsSecurity)
                {
                    result.Password = connection.Password;
                }
            }
            else
            {
                result.UseIntegratedWindowsSecurity = true;
            }

            return result;
        }
    }
}
