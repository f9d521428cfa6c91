/*
 * Drives the Licensing provider through two refusals: a licence key it cannot verify, and a
 * subscription licence that a local HttpListener answers with status 400. NewLicensing wires
 * Licensing to a blank log, to an AgentConnection that supplies only an agent id, and to an
 * Overrides provider whose one override sets the subscription API key and base URL. In the
 * subscription test the listener is started and its thread launched before
 * ValidateSubscriptionLicense is called. That thread serves a single request in the background
 * while the test thread waits for the exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Overrides;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Xunit;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;

namespace Providers.Tests
{
    /// <summary>
    /// The licence checks stay in force: a key that the licence authority did not sign is refused,
    /// and the subscription portal (here a stand-in on this machine that refuses every licence,
    /// reached through the portal override setting) cannot make a licence valid.
    /// </summary>
    public class LicensingTests
    {
        /// <summary>
        /// Without a portal URL the override still exists, but it carries a null base URL. Only the
        /// subscription test passes one.
        /// </summary>
        private static Lannoto.Providers.Licensing.Licensing NewLicensing(string portalUrl = null)
        {
            var overrides = new Overrides(new ApPortalEndUserSubscriptionApiConnectionParameters { SubscriptionLicensesApiKey = "key", SubscriptionLicensesBaseUrl = portalUrl });
            // The public keys are those of the brand resources, which carry no key of the licence
            // authority in this build.
            return new Lannoto.Providers.Licensing.Licensing("PerpetualLicensePublicKey", "SubscriptionLicensePublicKey", new BlankLogProvider(), false, new AgentConnection(), overrides);
        }

        [Fact]
        public void AnUnsignedLicenceKeyIsRefused()
        {
            var licensing = NewLicensing();
            // Starts as None, so the later assertion shows that VerifyLicenseKey set the reason
            // before throwing.
            CannotUseLicenseKeyReason reason = CannotUseLicenseKeyReason.None;
            LicenseDetails details = null;

            // The key is rejected by an exception, yet the out parameters are still checked
            // afterwards.
            Assert.ThrowsAny<Exception>(() => licensing.VerifyLicenseKey("ABCD-EFGH-IJKL-MNOP", false, null, out details, out reason));

            Assert.Equal(CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid, reason);
            // details?.Verified is null when no details came back, so both a null result and an
            // unverified one pass.
            Assert.NotEqual(true, details?.Verified);
        }

        [Fact]
        public void ASubscriptionLicenceTheLicenceServerRefusesIsNotValid()
        {
            // Port for the listener, picked by FreePort.
            int port = FreePort();
            using (var listener = new HttpListener())
            {
                // HttpListener prefixes must end with a slash; the base URL handed to Licensing
                // has none.
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // A background thread, so a listener that never receives a request cannot keep the
                // test process alive.
                var server = new Thread(() =>
                {
                    // If the listener is stopped while GetContext waits, the HttpListenerException
                    // is caught and the thread just ends.
                    try
                    {
                        // GetContext blocks until one request arrives. The thread serves only that
                        // request.
                        var context = listener.GetContext();
                        // Reads the request body to the end and discards it before answering.
                        context.Request.InputStream.CopyTo(System.IO.Stream.Null);
                        // Status 400 is the refusal that Licensing must turn into
                        // LicenseDoesNotExistException.
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }) { IsBackground = true };
                server.Start();

                // Points the subscription override at the local listener.
                var licensing = NewLicensing("http://127.0.0.1:" + port);
                CannotUseLicenseKeyReason reason = CannotUseLicenseKeyReason.None;

                // Assert.Throws needs exactly LicenseDoesNotExistException, not a subclass, and
                // the reason must still be set.
                Assert.Throws<LicenseDoesNotExistException>(() => licensing.ValidateSubscriptionLicense(
                    new ValidateLicenseDetails { LicenseKey = "SUB-0001", VMsBackedUp = 3, HypervisorType = HypervisorType.HyperV }, out reason));
                Assert.Equal(CannotUseLicenseKeyReason.TheGivenKeyConfigurationIsInvalid, reason);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a free port. The port is read, then
        /// released for the HttpListener to take.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Supplies the override settings that Licensing reads. Only the subscription API
        /// connection override is filled in.
        /// </summary>
        private sealed class Overrides : IOverrideProvider
        {
            private readonly OverrideSettings settings;

            public Overrides(ApPortalEndUserSubscriptionApiConnectionParameters portal)
            {
                settings = new OverrideSettings { ApPortalEndUserSubscriptionApiConnectionParametersOverride = new Setting<ApPortalEndUserSubscriptionApiConnectionParameters>(portal) };
            }

            /// <summary>
            /// Returns the same settings instance on every call.
            /// </summary>
            public OverrideSettings GetOverrides() => settings;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Wraps a fixed value as an override. FileExists reports true, GetValue returns the value
        /// whatever fromJson says, and ArchiveFile does nothing.
        /// </summary>
        private sealed class Setting<T> : IOverride<T>
        {
            private readonly T value;

            public Setting(T value)
            {
                this.value = value;
            }

            public bool FileExists() => true;

            public T GetValue(bool fromJson = false) => value;

            public void ArchiveFile()
            {
            }
        }

        /// <summary>
        /// The agent's machine connection, of which licensing asks only the agent id.
        /// </summary>
        private sealed class AgentConnection : IWindowsConnectionProvider
        {
            /// <summary>
            /// The fixed agent id that Licensing receives.
            /// </summary>
            public string GetAgentId() => "agent-1";

            /// <summary>
            /// Each remaining member throws NotSupportedException, so any call Licensing made into
            /// them would fail the test.
            /// </summary>
            public HostConnectionResponse AuthenticateLocalAdminUsingWindowsCredentials(string username, string password, string domain) => throw new NotSupportedException();
            public HostConnectionResponse AuthenticateConnectionToHost(string machineIpAddressOrName, string username, string password, string domain) => throw new NotSupportedException();
            public Lannoto.Contracts.Data.BackupAgents.BackupAgentTestConnectionResult TestBackupAgentConnectionStatus(string backupAgentId) => throw new NotSupportedException();
            public HostConnectionResponse TestMachineConnectionStatus(Lannoto.Vmb.SharedContracts.Data.Config.HostBase host) => throw new NotSupportedException();
            public Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetOperatingSystem(string machineIpAddressOrName, string username, string password, string domain) => throw new NotSupportedException();
            public bool CheckIfMachineIsReachable(string machineIpAddressOrName) => throw new NotSupportedException();
            public void SaveAuthenticationTokenToDisk(string authenticationToken) => throw new NotSupportedException();
            public string GetAuthenticationTokenFromDisk() => throw new NotSupportedException();
            public void SaveAgentId(string agentId) => throw new NotSupportedException();
            public string GetHostname() => throw new NotSupportedException();
        }
    }
}
