/*
 * Builds the connection details sent to an agent from a connection brief, with a fresh GUID
 * session token on every call and any domain-qualified user name rewritten to user@domain form.
 * Server address and port are filled only for operating-system authentication.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Lannoto.Contracts.Dto;
using Lannoto.Providers.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Worker.Mappers {
    public static class AgentConnectionMapper {

        // maps connection brief to agent connection details
        public static Proxy.AgentConnectionDetails Map(ConnectionBrief connection) {
            var domainUserCombination = 
                connection.Type == ConnectionBriefType.OperatingSystemAuthentication
                ? connection.Username
                : string.IsNullOrWhiteSpace(connection.Domain)
                    ? connection.Username
                    : connection.Domain.Trim() + "\\" + connection.Username.Trim();

            // Leading backslashes are stripped, then the name is split at its first backslash:
            // "CORP\jane" becomes "jane@CORP", and ".\jane" becomes "jane@.", whose "@." is then
            // removed to leave "jane".
            var agentSessionDetails = new Proxy.AgentConnectionDetails {
                SessionToken = Guid.NewGuid().ToString(),
                Domain = connection.Type == ConnectionBriefType.OperatingSystemAuthentication ? connection.Domain : null,
                Username = Regex.Replace(domainUserCombination.TrimStart('\\'), @"(.*?)\\(.*)", "$2@$1").Replace("@.", ""), // Needs to be in the form username@domain - see http://support.microsoft.com/kb/2857489
                Password = connection.Password,
                UseIntegratedWindowsSecurity = false
            };

            // Populate Portal ServerAdapter Details
            if (connection.Type == ConnectionBriefType.OperatingSystemAuthentication) {
                agentSessionDetails.ServerAddress = connection.ServerAddress;
                agentSessionDetails.ServerPort = connection.ServerPort.ToString(CultureInfo.InvariantCulture);
            }

            return agentSessionDetails;
        }

    }
}
