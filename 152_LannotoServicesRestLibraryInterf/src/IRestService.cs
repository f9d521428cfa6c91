/*
 * Declares the WCF REST contract for the backup service. Each operation pairs an HTTP verb and a
 * URI template with a method, and takes and returns JSON. StartSession opens a session from posted
 * connection data. Ending all sessions and the protocol version query are the only other routes
 * with no sessionToken template variable; every remaining route carries the token as its first
 * template variable. Path segments always bind as plain strings, so flags, counts, ids and dates
 * reach the implementation as raw text. Structured input arrives as a single bare JSON body.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using BackupLocationWithCredentails = Lannoto.Contracts.Dto.Rest.BackupLocationWithCredentails;
using SeedToDiskData = Lannoto.Contracts.Data.Rest.SeedToDiskData;
using UserLoginCredentials = Lannoto.Contracts.Data.Rest.UserLoginCredentials;
using VerificationOperationData = Lannoto.Contracts.Data.Rest.VerificationOperationData;
using VmBackupSettingsUpdateData = Lannoto.Contracts.Data.Rest.VmBackupSettingsUpdateData;

namespace Lannoto.Services.Rest.Library.Interface
{
    /// <summary>
    /// ServiceContract exposes each method marked OperationContract. Because each method also has
    /// WebGet or WebInvoke, routes are matched by verb and template together, so two operations can
    /// share one template as long as their verbs differ.
    /// </summary>
    [ServiceContract]
    public interface IRestService
    {
        #region SESSIONS
        /// <summary>
        /// With Bare body style, the whole JSON request body is deserialized straight into
        /// ConnectionData with no wrapper object. The template has no token variable, since no
        /// session exists yet when this is called.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "sessions/start",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse StartSession(ConnectionData connection);

        /// <summary>
        /// Ends the one session named by the trailing segment. It shares the sessions/end prefix
        /// with EndAllOpenSessions, and the two are told apart only by whether a token segment
        /// follows.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "sessions/end/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse EndSession(string sessionToken);
        /// <summary>
        /// This template carries no session token; the caller is checked through its session cookie.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "sessions/end",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        ClosedSessionsResponse EndAllOpenSessions();
        #endregion SESSIONS

        #region HOST/VIRTUAL HOST/CLUSTER

        /// <summary>
        /// When the platformType segment is left off, WCF binds the default "ALL", so GET hosts/abc
        /// and GET hosts/abc/ALL reach this method with the same arguments.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "hosts/{sessionToken}/{platformType=ALL}",
            ResponseFormat = WebMessageFormat.Json)]
        HostsResponse GetHosts(string sessionToken, string platformType);

        /// <summary>
        /// All three variables are required, so a DELETE with only two will not match. The middle
        /// variable may hold either a host id or a hypervisor ref, and isStandaloneHost arrives as
        /// text that the contract does not convert.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "hosts/{sessionToken}/{hostIdOrLannotoHypervisorRef}/{isStandaloneHost}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse DeleteHostOrCluster(string sessionToken, string hostIdOrLannotoHypervisorRef, string isStandaloneHost);

        /// <summary>
        /// A GET carries no body, so every input, including the backup location id, travels as a
        /// path segment. All three are required and have no default.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "restore-options/available-versions/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}",
            ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);

        /// <summary>
        /// Takes the host ref as its only argument besides the token. The restore-options prefix
        /// groups it with the other restore lookups.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "restore-options/available-datastores/{sessionToken}/{lannotoHostRef}",
            ResponseFormat = WebMessageFormat.Json)]
        DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef);

        /// <summary>
        /// Uses the same default rule as GetHosts: omitting the last segment yields platformType
        /// "ALL". The restore-options/available-hosts prefix keeps this GET apart from the plain
        /// hosts listing.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "restore-options/available-hosts/{sessionToken}/{platformType=ALL}",
            ResponseFormat = WebMessageFormat.Json)]
        HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType);

        /// <summary>
        /// cbtEnabled is a path string, not a bool, so the method receives whatever text the client
        /// put in the URL, such as "true" or "false".
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/cbt/{sessionToken}/{lannotoVirtualMachineRef}/{cbtEnabled}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse ToggleVirtualMachineCbt(string sessionToken, string lannotoVirtualMachineRef, string cbtEnabled);
        #endregion

        #region VIRTUAL MACHINES

        /// <summary>
        /// Rediscovers one host. The extra segment after the token is what separates this route
        /// from vms/rediscover, which takes no host argument.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/rediscoverspecific/{sessionToken}/{hostIdOrLannotoHypervisorRef}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse RediscoverHostEnvironmentForSpecificHost(string sessionToken, string hostIdOrLannotoHypervisorRef);

        /// <summary>
        /// Takes only the session token, with no body and no host filter.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/rediscover/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse RediscoverHostEnvironment(string sessionToken);

        /// <summary>
        /// Removes a VM from the configuration by its ref. Unlike most vms routes, a variable
        /// follows vms directly, so the token is the second path segment.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/{sessionToken}/{lannotoVirtualMachineRef}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse RemoveVirtualMachineFromLannotoConfig(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// Both list routes share the vms/list prefix and are told apart by segment count:
        /// vms/list/abc reaches this method, and vms/list/abc/true reaches GetVirtualMachines.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/list/{sessionToken}",
            ResponseFormat = WebMessageFormat.Json)]
        VirtualMachinesResponse GetAllVirtualMachines(string sessionToken);

        /// <summary>
        /// configuredOnly arrives as raw text and has no default, so the shorter form of the path
        /// is served by GetAllVirtualMachines instead.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/list/{sessionToken}/{configuredOnly}",
            ResponseFormat = WebMessageFormat.Json)]
        VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly);

        /// <summary>
        /// Maps a hypervisor UUID to the VM ref the service uses. The next route does the reverse,
        /// and both return the same response type.
        /// </summary>
        [OperationContract, WebGet(
           UriTemplate = "vms/lannoto-ref/{sessionToken}/{hypervisorVirtualMachineUuid}",
           ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(string sessionToken, string hypervisorVirtualMachineUuid);

        /// <summary>
        /// Reverse lookup of the route above, keyed by the ref under the hypervisor-uuid literal
        /// segment.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/hypervisor-uuid/{sessionToken}/{lannotoVirtualMachineRef}",
            ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// Shares its template with SetVirtualMachineSettings. GET is routed here and POST with a
        /// body is routed there.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/settings/{sessionToken}/{lannotoVirtualMachineRef}",
            ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// GET on vms/schedules with two variables. The three-variable form of the same prefix
        /// belongs to AddVmToSchedule and RemoveVmFromSchedule.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}",
            ResponseFormat = WebMessageFormat.Json)]
        SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// Both include flags default to "true". So vms/backuplocations/abc/vm1 binds both as
        /// "true", and vms/backuplocations/abc/vm1/false binds includeBackupLocations "false" and
        /// includeOffsiteLocations "true".
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{includeBackupLocations=true}/{includeOffsiteLocations=true}",
            ResponseFormat = WebMessageFormat.Json)]
        BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations, string includeOffsiteLocations);

        /// <summary>
        /// The token and ref come from the path, and the settings object is the bare JSON body. As
        /// the only parameter not in the template, it is the one body parameter that Bare style
        /// permits.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/settings/{sessionToken}/{lannotoVirtualMachineRef}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, VmBackupSettingsUpdateData vmBackupSettingsUpdateData);

        /// <summary>
        /// The list of VM refs is the bare body, sent as a JSON array of strings, while the enabled
        /// flag is the last path segment. A client sends an array such as ["vm1","vm2"] with true
        /// or false in the URL.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/settings/application-consistent/{sessionToken}/{enabled}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse SetVirtualMachineApplicationConsistentSettingInBulk(string sessionToken, List<string> lannotoVirtualMachineRefs, string enabled);

        /// <summary>
        /// Single-VM form of the bulk route above. Its template has one more segment, so a path
        /// with a ref between the token and the flag binds here rather than to the bulk operation.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/settings/application-consistent/{sessionToken}/{lannotoVirtualMachineRef}/{enabled}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse SetVirtualMachineApplicationConsistentSetting(string sessionToken, string lannotoVirtualMachineRef, string enabled);

        /// <summary>
        /// A default of null may only be given to trailing segments. When the last segment is
        /// omitted, lannotoHypervisorRef is bound as null rather than as any string.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/enable-configuration/{sessionToken}/{hypervisorVirtualMachineUuid}/{lannotoHypervisorRef=null}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken, string hypervisorVirtualMachineUuid, string lannotoHypervisorRef);
        #endregion

        #region BACKUP LOCATIONS

        /// <summary>
        /// Links a VM to a backup location. RemoveVmFromLocation uses the identical template with
        /// DELETE, so the HTTP verb alone decides which of the two runs.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse AddVmToLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);

        /// <summary>
        /// DELETE counterpart of AddVmToLocation, with the same three required segments.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse RemoveVmFromLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);

        /// <summary>
        /// Both flags default to "true". So backuplocations/abc binds both as "true", and
        /// backuplocations/abc/false binds them to "false" and "true".
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "backuplocations/{sessionToken}/{includeBackupLocations=true}/{includeOffsiteLocations=true}",
            ResponseFormat = WebMessageFormat.Json)]
        BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations, string includeOffsiteLocations);

        /// <summary>
        /// POST on backuplocations/{token}, whereas DELETE with an extra id segment removes a
        /// location. The BackupLocationWithCredentails object is the whole JSON body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "backuplocations/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse UpsertBackupLocation(string sessionToken, BackupLocationWithCredentails backupLocation);

        /// <summary>
        /// The id is a path string. A GET to backuplocations/abc/x would not reach this method: it
        /// binds x as includeBackupLocations in GetBackupLocations.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "backuplocations/{sessionToken}/{backupLocationId}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse DeleteBackupLocation(string sessionToken, string backupLocationId);
        #endregion

        #region SCHEDULES

        /// <summary>
        /// Follows the same default pattern as GetBackupLocations. schedules/abc binds
        /// includeBackupSchedules and includeSandboxRestoreSchedules both as "true".
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "schedules/{sessionToken}/{includeBackupSchedules=true}/{includeSandboxRestoreSchedules=true}",
            ResponseFormat = WebMessageFormat.Json)]
        SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules, string includeSandboxRestoreSchedules);

        /// <summary>
        /// A single POST on schedules/{token}, with the schedule as the bare JSON body. The DELETE
        /// below addresses one schedule through an extra id segment.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "schedules/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse SetSchedules(string sessionToken, ScheduleBackupData scheduleBackupData);

        /// <summary>
        /// Returns SimpleResponse, unlike the BaseResponse of the VM-to-schedule routes below. The
        /// id variable here is named backupScheduleId.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "schedules/{sessionToken}/{backupScheduleId}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse DeleteSchedule(string sessionToken, string backupScheduleId);

        /// <summary>
        /// Shares its template with RemoveVmFromSchedule: POST links the VM and DELETE unlinks it.
        /// The variable is named scheduleId here, not backupScheduleId as in DeleteSchedule.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse AddVmToSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId);

        /// <summary>
        /// DELETE counterpart of AddVmToSchedule; all three segments are required.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse RemoveVmFromSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId);
        #endregion

        #region OPERATIONS

        /// <summary>
        /// The single-VM backup takes the ref in the path and no body. The plural route below takes
        /// its targets from a BatchOperationData body instead.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/take-backup/{sessionToken}/{lannotoVirtualMachineRef}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// The batch object is the bare body. This route differs from the single form by the
        /// take-backups segment and by having no ref segment.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/take-backups/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse BackupVirtualMachines(string sessionToken, BatchOperationData batchOperationData);

        /// <summary>
        /// Same shape as BackupVirtualMachine, but for offsite copies: the ref comes from the path,
        /// with no body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/take-offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// Batch form of the offsite copy. It shares the BatchOperationData body type with
        /// BackupVirtualMachines.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/take-offsitecopies/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, BatchOperationData batchOperationData);

        /// <summary>
        /// Takes both kinds of input: the VM ref in the path and SeedToDiskData as the single bare
        /// body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/take-seedtodisk/{sessionToken}/{lannotoVirtualMachineRef}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, SeedToDiskData seedToDiskData);

        /// <summary>
        /// The target VM is not in the path. Everything besides the token comes from the
        /// VerificationOperationData body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/perform-verification/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse VerifyVirtualMachine(string sessionToken, VerificationOperationData verificationOperationData);

        /// <summary>
        /// As with verification, all operation details come in the body. The route segment is
        /// perform-sandboxrestore while the body type is FullTestRestoreOperationData.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/perform-sandboxrestore/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse SandboxRestoreVirtualMachine(string sessionToken, FullTestRestoreOperationData fullTestRestoreOperationData);

        /// <summary>
        /// All restore details come from the RestoreOperationData body; only the token is in the
        /// path.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/perform-restore/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse RestoreVirtualMachine(string sessionToken, RestoreOperationData restoreOperationData);

        /// <summary>
        /// The operation is named by a GUID string from the path. The contract does not parse it,
        /// so any text placed there reaches the implementation unchanged.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/abort-operation/{sessionToken}/{operationGuid}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse AbortOperation(string sessionToken, string operationGuid);

        /// <summary>
        /// POST with a FreeSpaceWizardOperationData body. It returns SimpleResponse, as every
        /// instructions route does except AbortOperation.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "instructions/trigger-freespace-wizard/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse TriggerFreeSpaceWizard(string sessionToken, FreeSpaceWizardOperationData freeSpaceWizardOperationData);
        #endregion

        #region REPORTS

        /// <summary>
        /// Trailing segments take their defaults in order. reports/backup/abc/vm1 binds filter "0",
        /// itemsToRetrieve "1" and both dates null, while reports/backup/abc/vm1/2/10 binds filter
        /// "2" and itemsToRetrieve "10" with the dates still null. Segments bind by position, so a
        /// date cannot be given without first giving a filter and a count.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "reports/backup/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}",
            ResponseFormat = WebMessageFormat.Json)]
        OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);

        /// <summary>
        /// Same template shape and defaults as the backup report, under reports/offsitecopy, and it
        /// returns the same response type.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "reports/offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}",
            ResponseFormat = WebMessageFormat.Json)]
        OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);

        /// <summary>
        /// Uses the same defaults again, but returns OperationRestoreDetailsResponse rather than
        /// the backup details type.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "reports/restore/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}",
            ResponseFormat = WebMessageFormat.Json)]
        OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);

        /// <summary>
        /// This route has no filter segment, so the third variable is itemsToRetrieve.
        /// reports/history/abc/vm1/5 binds "5" as the count and leaves both dates null. The ref
        /// variable is named virtualMachineRef here.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "reports/history/{sessionToken}/{virtualMachineRef}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}",
            ResponseFormat = WebMessageFormat.Json)]
        OperationHistoryDetailsResponse GetHistoryDetails(string sessionToken, string virtualMachineRef, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);
        #endregion

        #region MSP

        /// <summary>
        /// Posts portal credentials as the bare body. The test and connect routes share this body
        /// type and response, and differ only by their literal segment.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "msp/test/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse TestConnectionToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// Same body type and response type as the test route, under msp/connect.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "msp/connect/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse ConnectToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// Takes UserLoginCredentials as its body rather than the PortalAuthenticationData used by
        /// the other msp routes.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "msp/unregister/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse UnregisterFromMsp(string sessionToken, UserLoginCredentials userLoginCredentials);

        /// <summary>
        /// No Method is set, so WebInvoke's default of POST applies. That default is why this
        /// status query can carry a PortalAuthenticationData body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "msp/status/{sessionToken}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse GetMspStatus(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// Takes only the token, with no body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "msp/send-infrastructure/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        BaseResponse SendInfrastructureToMsp(string sessionToken);
        #endregion

        #region RETENTION
        /// <summary>
        /// retentionPolicyId defaults to null, so retention/abc binds it as null, while
        /// retention/abc/7 binds "7".
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "retention/{sessionToken}/{retentionPolicyId=null}",
            ResponseFormat = WebMessageFormat.Json)]
        RetentionPolicyResponse GetRetentionPolicies(string sessionToken, string retentionPolicyId);

        /// <summary>
        /// A DELETE that also reads a SecurityChallengeCredentials body. It shares its path shape
        /// with the GET above, and the verb chooses between them.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "retention/{sessionToken}/{retentionPolicyId}",
            Method = "DELETE",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse DeleteRetentionPolicy(string sessionToken, string retentionPolicyId, SecurityChallengeCredentials securityChallengeCredentials);

        /// <summary>
        /// POST on retention/{token}, with RetentionPolicyData as the body. The four-segment POST
        /// below assigns a VM to a policy instead.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "retention/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse CreateRetentionPolicy(string sessionToken, RetentionPolicyData policyData);

        /// <summary>
        /// Unlike the other VM routes, this one names the segment lannotoVirtualMachineId rather
        /// than a ref, and the credentials come from the body.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "retention/{sessionToken}/{lannotoVirtualMachineId}/{retentionPolicyId}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse AssignVmToRetentionPolicy(string sessionToken, string lannotoVirtualMachineId, string retentionPolicyId, SecurityChallengeCredentials securityChallengeCredentials);
        #endregion

        #region ACTIVITY

        /// <summary>
        /// The only GET with no session token, so a client can call protocol/version without having
        /// started a session.
        /// </summary>
        [OperationContract,
            WebGet(UriTemplate = "protocol/version", ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetProtocolVersion();

        /// <summary>
        /// operationGuid defaults to null. activity/operation-status/abc reaches the method with a
        /// null id, while adding a segment passes that text instead; the plural response type is
        /// used in both cases.
        /// </summary>
        [OperationContract, WebGet(
            UriTemplate = "activity/operation-status/{sessionToken}/{operationGuid=null}",
            ResponseFormat = WebMessageFormat.Json)]
        JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid);

        /// <summary>
        /// The license data is the bare body, and the token is the only path variable.
        /// </summary>
        [OperationContract, WebInvoke(
            UriTemplate = "license/{sessionToken}",
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        SimpleResponse AssignLicense(string sessionToken, LicenseData licenseData);
        #endregion
    }
}
