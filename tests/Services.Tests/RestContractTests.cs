/*
 * Serves the REST contract from an in-test implementation on a WebServiceHost bound to a free
 * loopback port, and calls it with WebClient the way an outside client would: JSON bodies, paths
 * that carry the arguments, and JSON answers. Only two operations have bodies. StartSession turns
 * a user name into a session token, and GetVirtualMachines returns a single machine whose success
 * depends on that token. The test chains them: the token from the first response goes into the
 * path of the second request. Responses are read back with DataContractJsonSerializer into the
 * contract's own response types, so the assertions also cover the JSON shape the host produces.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// The REST service's contract (152), which 162 hosts on a WebServiceHost, served on this
    /// machine over http and called as a REST client calls it: JSON over http.
    /// </summary>
    public class RestContractTests
    {
        /// <summary>
        /// Passing a ready-made instance to WebServiceHost requires InstanceContextMode.Single;
        /// without it the host refuses the instance when it is created.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class RestService : IRestService
        {
            /// <summary>
            /// The token is just "token-" plus the posted user name, so "admin" gives
            /// "token-admin", which the next operation checks for.
            /// </summary>
            public SimpleResponse StartSession(ConnectionData connection) => new SimpleResponse { Success = true, Data = "token-" + connection.Username };

            /// <summary>
            /// Both arguments arrive as strings taken from the request path.
            /// </summary>
            public VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly)
            {
                // Success is true only for the exact token StartSession gives to "admin"; any
                // other token still returns the list, with Success false.
                var response = new VirtualMachinesResponse { Success = sessionToken == "token-admin" };
                // VirtualMachines is used straight after construction, so the response type must
                // create that list itself. bool.Parse accepts "true" or "false" in any letter case
                // and throws FormatException on anything else. The response always holds exactly
                // one machine.
                response.VirtualMachines.Add(new VirtualMachine { VirtualMachineName = "vm1", Configured = bool.Parse(configuredOnly) });
                return response;
            }

            /// <summary>
            /// Every remaining operation throws NotSupportedException. The class must implement the
            /// whole contract, but a request routed to any of these fails instead of returning
            /// data.
            /// </summary>
            public BaseResponse EndSession(string sessionToken) => throw new NotSupportedException();
            public ClosedSessionsResponse EndAllOpenSessions() => throw new NotSupportedException();
            public BaseResponse DeleteHostOrCluster(string sessionToken, string hostIdOrLannotoHypervisorRef, string isStandaloneHost) => throw new NotSupportedException();
            public VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId) => throw new NotSupportedException();
            public DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef) => throw new NotSupportedException();
            public HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType) => throw new NotSupportedException();
            public BaseResponse ToggleVirtualMachineCbt(string sessionToken, string lannotoVirtualMachineRef, string cbtEnabled) => throw new NotSupportedException();
            public BaseResponse RediscoverHostEnvironmentForSpecificHost(string sessionToken, string hostIdOrLannotoHypervisorRef) => throw new NotSupportedException();
            public BaseResponse RediscoverHostEnvironment(string sessionToken) => throw new NotSupportedException();
            public BaseResponse RemoveVirtualMachineFromLannotoConfig(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public VirtualMachinesResponse GetAllVirtualMachines(string sessionToken) => throw new NotSupportedException();
            public VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(string sessionToken, string hypervisorVirtualMachineUuid) => throw new NotSupportedException();
            public VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations, string includeOffsiteLocations) => throw new NotSupportedException();
            /// <summary>
            /// Types from the Lannoto.Contracts namespaces are written in full because only the
            /// REST interface namespaces are imported here.
            /// </summary>
            public BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, Lannoto.Contracts.Data.Rest.VmBackupSettingsUpdateData vmBackupSettingsUpdateData) => throw new NotSupportedException();
            /// <summary>
            /// List&lt;string&gt; is fully qualified for the same reason:
            /// System.Collections.Generic is not imported.
            /// </summary>
            public BaseResponse SetVirtualMachineApplicationConsistentSettingInBulk(string sessionToken, System.Collections.Generic.List<string> lannotoVirtualMachineRefs, string enabled) => throw new NotSupportedException();
            public BaseResponse SetVirtualMachineApplicationConsistentSetting(string sessionToken, string lannotoVirtualMachineRef, string enabled) => throw new NotSupportedException();
            public SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken, string hypervisorVirtualMachineUuid, string lannotoHypervisorRef) => throw new NotSupportedException();
            public BaseResponse AddVmToLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId) => throw new NotSupportedException();
            public BaseResponse RemoveVmFromLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId) => throw new NotSupportedException();
            public BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations, string includeOffsiteLocations) => throw new NotSupportedException();
            /// <summary>
            /// The BackupLocationWithCredentails type name is used exactly as the contract spells
            /// it.
            /// </summary>
            public SimpleResponse UpsertBackupLocation(string sessionToken, Lannoto.Contracts.Dto.Rest.BackupLocationWithCredentails backupLocation) => throw new NotSupportedException();
            public BaseResponse DeleteBackupLocation(string sessionToken, string backupLocationId) => throw new NotSupportedException();
            public SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules, string includeSandboxRestoreSchedules) => throw new NotSupportedException();
            public SimpleResponse SetSchedules(string sessionToken, ScheduleBackupData scheduleBackupData) => throw new NotSupportedException();
            public SimpleResponse DeleteSchedule(string sessionToken, string backupScheduleId) => throw new NotSupportedException();
            public BaseResponse AddVmToSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId) => throw new NotSupportedException();
            public BaseResponse RemoveVmFromSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId) => throw new NotSupportedException();
            public SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public SimpleResponse BackupVirtualMachines(string sessionToken, BatchOperationData batchOperationData) => throw new NotSupportedException();
            public SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef) => throw new NotSupportedException();
            public SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, BatchOperationData batchOperationData) => throw new NotSupportedException();
            public SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, Lannoto.Contracts.Data.Rest.SeedToDiskData seedToDiskData) => throw new NotSupportedException();
            public SimpleResponse VerifyVirtualMachine(string sessionToken, Lannoto.Contracts.Data.Rest.VerificationOperationData verificationOperationData) => throw new NotSupportedException();
            public SimpleResponse SandboxRestoreVirtualMachine(string sessionToken, FullTestRestoreOperationData fullTestRestoreOperationData) => throw new NotSupportedException();
            public SimpleResponse RestoreVirtualMachine(string sessionToken, RestoreOperationData restoreOperationData) => throw new NotSupportedException();
            public BaseResponse AbortOperation(string sessionToken, string operationGuid) => throw new NotSupportedException();
            public SimpleResponse TriggerFreeSpaceWizard(string sessionToken, FreeSpaceWizardOperationData freeSpaceWizardOperationData) => throw new NotSupportedException();
            public OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo) => throw new NotSupportedException();
            public OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo) => throw new NotSupportedException();
            public OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo) => throw new NotSupportedException();
            public OperationHistoryDetailsResponse GetHistoryDetails(string sessionToken, string virtualMachineRef, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo) => throw new NotSupportedException();
            public BaseResponse TestConnectionToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData) => throw new NotSupportedException();
            public BaseResponse ConnectToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData) => throw new NotSupportedException();
            public BaseResponse UnregisterFromMsp(string sessionToken, Lannoto.Contracts.Data.Rest.UserLoginCredentials userLoginCredentials) => throw new NotSupportedException();
            public BaseResponse GetMspStatus(string sessionToken, PortalAuthenticationData portalAuthenticationData) => throw new NotSupportedException();
            public BaseResponse SendInfrastructureToMsp(string sessionToken) => throw new NotSupportedException();
            public RetentionPolicyResponse GetRetentionPolicies(string sessionToken, string retentionPolicyId) => throw new NotSupportedException();
            public SimpleResponse DeleteRetentionPolicy(string sessionToken, string retentionPolicyId, SecurityChallengeCredentials securityChallengeCredentials) => throw new NotSupportedException();
            public SimpleResponse CreateRetentionPolicy(string sessionToken, RetentionPolicyData policyData) => throw new NotSupportedException();
            public SimpleResponse AssignVmToRetentionPolicy(string sessionToken, string lannotoVirtualMachineId, string retentionPolicyId, SecurityChallengeCredentials securityChallengeCredentials) => throw new NotSupportedException();
            public HostsResponse GetHosts(string sessionToken, string platformType) => throw new NotSupportedException();
            /// <summary>
            /// This operation and EndAllOpenSessions are the only ones that take no session token.
            /// </summary>
            public SimpleResponse GetProtocolVersion() => throw new NotSupportedException();
            public JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid) => throw new NotSupportedException();
            public SimpleResponse AssignLicense(string sessionToken, LicenseData licenseData) => throw new NotSupportedException();
        }

        /// <summary>
        /// Turns a JSON response body back into a contract type, the way a client would read it.
        /// </summary>
        private static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // DataContractJsonSerializer maps members by their data-contract names, so a
                // renamed or missing member comes back as its default instead of causing an error.
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        [Fact]
        public void SessionStartsAndMachinesAreListedOverHttp()
        {
            // A listener on port 0 gets a free port from the OS; it is stopped at once so the WCF
            // host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The trailing slash makes relative paths such as "sessions/start" resolve under the
            // base address instead of replacing its last segment.
            var baseAddress = new Uri("http://127.0.0.1:" + port + "/");
            // The host is given the instance itself, so every request is served by that one
            // object.
            var host = new WebServiceHost(new RestService(), baseAddress);
            // Opening binds the port and builds the endpoints from the contract's web attributes.
            // If this throws, the try block is never entered and Close does not run.
            host.Open();
            try
            {
                using (var client = new WebClient { BaseAddress = baseAddress.ToString() })
                {
                    // The JSON content type tells the web host to read the request body as JSON
                    // and not as XML.
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // UploadString sends a POST, so "sessions/start" must map to a POST operation,
                    // here StartSession. The body sets only Username; every other member of the
                    // connection data keeps its default.
                    var session = Read<SimpleResponse>(client.UploadString("sessions/start", "{\"Username\":\"admin\"}"));
                    Assert.True(session.Success);
                    Assert.Equal("token-admin", session.Data);

                    // A GET whose path carries the token and the configuredOnly flag:
                    // "vms/list/token-admin/true".
                    var machines = Read<VirtualMachinesResponse>(client.DownloadString("vms/list/" + session.Data + "/true"));
                    Assert.True(machines.Success);
                    // Assert.Single fails unless there is exactly one machine and returns it;
                    // Configured is true because the path sent "true".
                    Assert.True(Assert.Single(machines.VirtualMachines).Configured);
                }
            }
            finally
            {
                // Closing in finally frees the port even when an assertion fails.
                host.Close();
            }
        }
    }
}
