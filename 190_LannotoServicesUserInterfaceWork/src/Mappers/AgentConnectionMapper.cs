/*
 * Converts a ConnectionBrief into AgentConnectionDetails stamped with the current session token.
 * SMB connections keep the domain as a separate field and carry the server address and port, while
 * other types fold the domain into the user name.
 */
using System;
using System.Text.RegularExpressions;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class AgentConnectionMapper
    {
        public static AgentConnectionDetails Map(ConnectionBrief connection)
        {
            var username = connection.Type == ConnectionType.SMB
                           ? connection.Username
                           : string.IsNullOrWhiteSpace(connection.Domain)
                                 ? connection.Username
                                 : connection.Domain.Trim() + @"\" + connection.Username.Trim();

            var agentConnection = new AgentConnectionDetails
                                      {
                                          SessionToken = Session.Instance.SessionToken,
                                          Domain = connection.Type == ConnectionType.SMB ? connection.Domain : null,
                                          Username =
                                              Regex.Replace(username.TrimStart('\\'), @"(.*?)\\(.*)", "$2@$1").Replace(
                                                  "@.",
                                                  ""),
                                          Password = connection.Password,
                                          UseIntegratedWindowsSecurity = false
                                      };

            if (connection.Type == ConnectionType.SMB)
            {
                agentConnection.ServerAddress = connection.ServerAddress;
                // The invariant culture keeps the port text independent of the machine's locale.
                agentConnection.ServerPort = connection.ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return agentConnection;
        }
    }
}
