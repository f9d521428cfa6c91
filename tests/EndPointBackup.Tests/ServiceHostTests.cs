/*
 * Checks the three service hosts' plugin lists and several pieces their start and sign-in depend
 * on: in-process memory protection, the encrypted session file, the manager's protocol check,
 * agent approval and administrator sign-in. The settings test reads each host's Settings.xml under
 * the repository root and loads every listed plugin type from the out folder beside it. The
 * approval test points the shared config instance and the service's static result store at fresh
 * temp databases before it builds the service, so that the agent starts unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lannoto.Common.ServiceLauncher;
using Lannoto.Common.ServiceLauncher.Contracts;
using Lannoto.EndPointBackup;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cryptography;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using Lannoto.EndPointBackup.Contracts.Data.Session;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Providers.Authentication;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.EndPointBackup.Session;
using Xunit;

namespace EndPointBackup.Tests
{
    /// <summary>
    /// The three service hosts (agent, manager, physical) and what their start and sign-in rest on.
    /// </summary>
    public class ServiceHostTests
    {
        /// <summary>
        /// The repository root is taken as four folders above the test run's base directory; the
        /// host folders and the out folder are both resolved from it, so a change in the output
        /// depth breaks every path here.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        [Theory]
        [InlineData("Lannoto.EndpointBackup.Agent.Service")]
        [InlineData("Lannoto.EndpointBackup.Manager.Service")]
        [InlineData("Lannoto.PhysicalBackup.Service")]
        public void EachHostListsItsMainPluginThenItsIsolatedWebServer(string host)
        {
            // Each InlineData value is the host's folder name under Root, where its Settings.xml
            // lives.
            SvcSettings settings = SvcSettings.Read(Path.Combine(Root, host, "Settings.xml"));

            // The order is checked as well as the count: index 0 must be the main plugin and index
            // 1 the web server, which must be isolated.
            Assert.Equal(2, settings.Plugins.Count);
            Assert.EndsWith(".MainPlugin", settings.Plugins[0].Class);
            Assert.EndsWith(".WebServerPlugin", settings.Plugins[1].Class);
            Assert.True(settings.Plugins[1].Isolated);
            foreach (Plugin plugin in settings.Plugins)
            {
                // plugin.Path is relative to the out folder; if the class is not in that assembly,
                // GetType gives null, IsAssignableFrom(null) is false, and the assert fails with
                // the class name as its message.
                Type type = Assembly.LoadFrom(Path.Combine(Root, "out", plugin.Path)).GetType(plugin.Class);
                Assert.True(typeof(IServicePlugin).IsAssignableFrom(type), plugin.Class);
            }
        }

        [Fact]
        public void ProtectedStringsComeBackInTheSameProcess()
        {
            byte[] protectedBytes = ProtectedMemoryHandler.ProtectMemory("agent-password");

            // The protected bytes must differ from the plain padded bytes, and the round trip must
            // give back the same text within this process.
            Assert.NotEqual(ProtectedMemoryHandler.ToByteArrayWithPadding("agent-password"), protectedBytes);
            Assert.Equal("agent-password", ProtectedMemoryHandler.UnprotectMemory(protectedBytes));
        }

        [Fact]
        public void ConsoleSessionsAreWrittenToTheSessionFile()
        {
            // A unique temp file for each run, so no session written by another run is read back.
            string file = Path.Combine(Path.GetTempPath(), "ep-session-" + Guid.NewGuid() + ".dat");
            var cryptography = new CryptographyProvider();
            new SessionProvider(cryptography, file).SetSession(new UserSessionState
            {
                UserId = "user-1",
                Username = "admin",
                Token = new TokenPayload("epb", "user-1", "", 1, "xsrf")
            });

            // The file holds a dictionary keyed by user id, read with the same provider instance
            // that wrote it.
            var stored = cryptography.ReadAndUnProtect<Dictionary<string, UserSessionState>>(file);
            Assert.Equal("admin", stored["user-1"].Username);
        }

        [Fact]
        public void ManagerConnectionTestRefusesAnAgentOfAnotherProtocol()
        {
            var service = new EndpointManagerService();

            // Only the agent's own protocol constant is accepted; any other version, here 99,
            // yields InvalidVersion.
            Assert.Equal(EpmConnIssue.None, service.TestEpmConnection(new TestEpmConnInfo { ProtocolVersion = Lannoto.EndPointBackup.Common.Constants.AgentProtocolVersion }).Data.EpmConnIssue);
            Assert.Equal(EpmConnIssue.InvalidVersion, service.TestEpmConnection(new TestEpmConnInfo { ProtocolVersion = 99 }).Data.EpmConnIssue);
        }

        [Fact]
        public void AnApprovedAgentIsServedWithItsToken()
        {
            // Both stores must be set before the service is built, so it works against empty
            // databases.
            ConfigProvider.GetInstance().DatabasePath = Path.Combine(Path.GetTempPath(), "ep-config-" + Guid.NewGuid() + ".db");
            EndpointManagerService.ResultStoreProvider = new ResultStoreProvider { DatabasePath = Path.Combine(Path.GetTempPath(), "ep-results-" + Guid.NewGuid() + ".db") };
            var service = new EndpointManagerService();
            var agent = new EndpointDiscoveryInfo { Id = Guid.NewGuid().ToString(), EntityId = "customer-1", MachineName = "pc-1" };
            service.Discover(agent);
            // The first discovery only records the endpoint; a sign-in straight after it is
            // refused.
            Assert.Equal(Outcome.Error, service.Authenticate().Outcome);

            // Known to the manager now: the stored endpoint comes back approved when it connects again.
            service.Discover(agent);
            // After the second discovery the stored endpoint is approved, so this sign-in succeeds
            // and returns the agent's context.
            ServiceReturnResult<AgentContext> signedIn = service.Authenticate();

            Assert.Equal(Outcome.Ok, signedIn.Outcome);
            // The context from the sign-in lets a history sync through, while an empty context is
            // refused.
            Assert.Equal(Outcome.Ok, service.SyncOperationHistory(signedIn.Data, new List<OperationHistory>()).Outcome);
            Assert.Equal(Outcome.Error, service.SyncOperationHistory(new AgentContext(), new List<OperationHistory>()).Outcome);
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndNonAdministrators()
        {
            var auth = new AuthProvider();

            // The random suffix makes the password surely wrong; both refusals come back as null,
            // not as an exception.
            Assert.Null(auth.AuthenticateUser(new LoginCredentials { Username = "root", Password = new LannotoEncryptedString("not-the-password-" + Guid.NewGuid()) }));
            Assert.Null(auth.AuthenticateUser(new LoginCredentials { Username = "nobody", Password = new LannotoEncryptedString("any") }));
        }
    }
}
