/*
 * Checks that AgentCustomConnectionManager builds the connection to the agent from the
 * BackupAgentTwoWaySessionData that the credential stub returns. The session's BackupAgentId map
 * is keyed by service name, and the static BackupAgentStartupHelper.BackupAgentServiceName picks
 * the entry. Each test therefore sets that name before building the manager.
 */
using System.Collections.Generic;
using Lannoto.Connection.Management;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Xunit;

namespace Management.Tests
{
    /// <summary>
    /// How a backup agent finds the agent it reports to: from its saved two-way session.
    /// </summary>
    public class AgentConnectionTests
    {
        private static AgentCustomConnectionManager ManagerWithSession(BackupAgentTwoWaySessionData session)
        {
            // Only GetBackupAgentTwoWaySessionData answers. Every other call on the credential
            // stub returns null, as does every call on the profile folder stub.
            var credentials = Stub.Of<IServiceCredentialManagement>((m, a) => m.Name == nameof(IServiceCredentialManagement.GetBackupAgentTwoWaySessionData) ? session : null);
            return new AgentCustomConnectionManager(new BlankLogProvider(), credentials, Stub.Of<IProfileFolderProvider>((m, a) => null));
        }

        [Fact]
        public void AgentIsReachedAtTheAddressAndWithTheTokenOfTheSavedSession()
        {
            // This is static state shared across the process, so each test sets it itself instead
            // of relying on whichever test ran before.
            BackupAgentStartupHelper.BackupAgentServiceName = "N1";
            var manager = ManagerWithSession(new BackupAgentTwoWaySessionData
            {
                Address = "agent.example",
                AuthenticationToken = "token-1",
                BackupAgentId = new Dictionary<string, string> { { "N1", "backup-agent-1" } }
            });

            var details = Assert.IsType<AgentCustomAuthConnectionDetails>(manager.GetDefaultConnectionDetails());

            Assert.Equal("agent.example", details.ServerAddress);
            // The session's authentication token serves as the password, and the fixed
            // AgentUsername serves as the user name.
            Assert.Equal("token-1", details.Password);
            Assert.Equal(AgentCustomAuthConnectionDetails.AgentUsername, details.Username);
            Assert.Equal("backup-agent-1", manager.GetBackupAgentId());
        }

        [Fact]
        public void SessionThatDoesNotNameThisServiceGivesNoConnection()
        {
            BackupAgentStartupHelper.BackupAgentServiceName = "N1";
            var manager = ManagerWithSession(new BackupAgentTwoWaySessionData
            {
                Address = "agent.example",
                AuthenticationToken = "token-1",
                BackupAgentId = new Dictionary<string, string> { { "N2", "backup-agent-2" } }
            });

            // With no entry under N1, the manager gives null details and an empty id; it does not
            // use the N2 entry.
            Assert.Null(manager.GetDefaultConnectionDetails());
            Assert.Equal(string.Empty, manager.GetBackupAgentId());
        }
    }
}
