/*
 * Declares the WCF contract for the agent's REST API. Each operation is bound by WebGet or
 * WebInvoke to an HTTP verb and a URI template, and it exchanges JSON. Apart from StartSession,
 * EndAllOpenSessions and GetProtocolVersion, every operation takes a sessionToken as its first
 * variable path segment. Path variables are bound as strings, so flags, counts and dates arrive as
 * text, and converting them is up to the implementing class. Where an operation has a body, it is
 * one Bare JSON object bound to the single parameter that the template does not name. Trailing
 * segments that have a default may be left off, and the default value is passed instead.
 */
using System;
using System.ServiceModel;
using Lannoto.RestService.Interface.POST;
using Lannoto.RestService.Interface.Responses;
using System.ServiceModel.Web;


namespace Lannoto.RestService.Interface
{
    /// <summary>
    ///     Contract definition for the backup agent REST service.
    /// </summary>
    [ServiceContract]
    public interface IRestService
    {
        #region Methods
        /// <summary>
        /// ConnectionData is the whole JSON request body. With the Bare style it is deserialized
        /// directly rather than wrapped in an element named after the parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "sessions/start", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse StartSession(ConnectionData connection);
        
        /// <summary>
        /// This template differs from EndAllOpenSessions only by the extra token segment, so
        /// "sessions/end/abc" routes here and a plain "sessions/end" routes there.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "sessions/end/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse EndSession(string sessionToken);

        /// <summary>
        /// The request needs no token and no body, only a POST to the literal path. The result is a
        /// ClosedSessionsResponse rather than a BaseResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "sessions/end", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ClosedSessionsResponse EndAllOpenSessions();

        /// <summary>
        /// platformType defaults to "ALL", so a request to "restore-options/available-hosts/T"
        /// reaches this method with platformType set to "ALL".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "restore-options/available-hosts/{sessionToken}/{platformType=ALL}", ResponseFormat = WebMessageFormat.Json)]
        HostsResponse GetAvailableHostsForRestore(string sessionToken, string platformType);
        
        /// <summary>
        /// All three variable segments are required and none has a default, so a request that
        /// leaves off backupLocationId matches no template.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "restore-options/available-versions/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineRestoreDetailsResponse GetVirtualMachineRestoreableVersions(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);
        
        /// <summary>
        /// lannotoHostRef is required and is passed through as text. The template gives it no
        /// default.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "restore-options/available-datastores/{sessionToken}/{lannotoHostRef}", ResponseFormat = WebMessageFormat.Json)]
        DatastoresResponse GetAvailableDatastores(string sessionToken, string lannotoHostRef);



        /// <summary>
        /// This is a POST with no body parameter, so anything sent in the request body is not bound
        /// to an argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "vms/rediscover/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse RediscoverHostEnvironment(string sessionToken);

        /// <summary>
        /// This is the only DELETE on the two-segment "vms/{sessionToken}/{ref}" shape. No GET or
        /// POST in the contract shares this template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "vms/{sessionToken}/{lannotoVirtualMachineRef}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse RemoveVirtualMachineFromLannotoConfig(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// The route has one segment after "vms/list". A request with a second segment routes to
        /// GetVirtualMachines instead.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/list/{sessionToken}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachinesResponse GetAllVirtualMachines(string sessionToken);

        /// <summary>
        /// configuredOnly is a text path segment, not a bool. It has no default, so it must always
        /// be supplied on this route.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/list/{sessionToken}/{configuredOnly}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly);

        /// <summary>
        /// This operation and the next one map between a hypervisor UUID and a Lannoto reference in
        /// opposite directions. Both return VirtualMachineIdentificationDetailsResponse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/lannoto-ref/{sessionToken}/{hypervisorVirtualMachineUuid}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(string sessionToken, string hypervisorVirtualMachineUuid);

        /// <summary>
        /// This is the reverse lookup of the previous operation. It takes the Lannoto reference in
        /// the path and returns the same response type.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/hypervisor-uuid/{sessionToken}/{lannotoVirtualMachineRef}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// SetVirtualMachineSettings uses this same template, so the dispatcher tells the two apart
        /// by HTTP verb alone: GET here, POST there.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/settings/{sessionToken}/{lannotoVirtualMachineRef}", ResponseFormat = WebMessageFormat.Json)]
        VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// This GET has two variable segments, while the schedule add and remove routes under
        /// "vms/schedules" have three.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}", ResponseFormat = WebMessageFormat.Json)]
        SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// Both include flags default to "true", so "vms/backuplocations/T/R" asks for both kinds.
        /// Segments are positional, so setting includeOffsiteLocations means includeBackupLocations
        /// must be given too. A GET to "vms/backuplocations/T/R/X" lands here with X as
        /// includeBackupLocations, while POST or DELETE on the same path reach AddVmToLocation or
        /// RemoveVmFromLocation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{includeBackupLocations=true}/{includeOffsiteLocations=true}", ResponseFormat = WebMessageFormat.Json)]
        BackupLocationsResponse GetVirtualMachineBackupLocations(string sessionToken, string lannotoVirtualMachineRef, string includeBackupLocations, string includeOffsiteLocations);



        /// <summary>
        /// The template supplies two values, and the Bare style allows only one parameter from the
        /// body. So all settings travel in the single VmBackupSettingsUpdateData object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "vms/settings/{sessionToken}/{lannotoVirtualMachineRef}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse SetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef, VmBackupSettingsUpdateData vmBackupSettingsUpdateData);

        /// <summary>
        /// lannotoHypervisorRef defaults to null when the last segment is left off. The machine can
        /// then be added by hypervisor UUID alone.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "vms/enable-configuration/{sessionToken}/{hypervisorVirtualMachineUuid}/{lannotoHypervisorRef=null}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse AddVirtualMachineToLannotoConfiguration(string sessionToken, string hypervisorVirtualMachineUuid, string lannotoHypervisorRef);

        /// <summary>
        /// This POST shares its template with RemoveVmFromLocation, and the HTTP verb selects
        /// adding over removing. backupLocationId arrives as text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse AddVmToLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);

        /// <summary>
        /// This is the DELETE counterpart of AddVmToLocation on the identical template. It returns
        /// only a BaseResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "vms/backuplocations/{sessionToken}/{lannotoVirtualMachineRef}/{backupLocationId}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse RemoveVmFromLocation(string sessionToken, string lannotoVirtualMachineRef, string backupLocationId);

        /// <summary>
        /// This POST shares its template with RemoveVmFromSchedule. scheduleId arrives as text and
        /// is not parsed by the contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse AddVmToSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId);

        /// <summary>
        /// This is the DELETE counterpart of AddVmToSchedule on the identical three-segment
        /// template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "vms/schedules/{sessionToken}/{lannotoVirtualMachineRef}/{scheduleId}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse RemoveVmFromSchedule(string sessionToken, string lannotoVirtualMachineRef, string scheduleId);



        /// <summary>
        /// Both flags default to "true", so "backuplocations/T" requests both location kinds, the
        /// same as the per-machine variant does.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "backuplocations/{sessionToken}/{includeBackupLocations=true}/{includeOffsiteLocations=true}", ResponseFormat = WebMessageFormat.Json)]
        BackupLocationsResponse GetBackupLocations(string sessionToken, string includeBackupLocations, string includeOffsiteLocations);



        /// <summary>
        /// Both flags default to "true", so "schedules/T" lists backup and sandbox restore
        /// schedules alike.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "schedules/{sessionToken}/{includeBackupSchedules=true}/{includeSandboxRestoreSchedules=true}", ResponseFormat = WebMessageFormat.Json)]
        SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules, string includeSandboxRestoreSchedules);



        /// <summary>
        /// Unlike the configuration calls, which return BaseResponse, this instruction returns a
        /// SimpleResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/take-backup/{sessionToken}/{lannotoVirtualMachineRef}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// This has the same shape and return type as BackupVirtualMachine. Only the literal
        /// "take-offsitecopy" segment differs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/take-offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef);

        /// <summary>
        /// This is the only instruction that takes both a machine reference in the path and a JSON
        /// body (SeedToDiskData).
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/take-seedtodisk/{sessionToken}/{lannotoVirtualMachineRef}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, SeedToDiskData seedToDiskData);

        /// <summary>
        /// The template carries only the token, so everything describing the verification must
        /// travel in the VerificationOperationData body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/perform-verification/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse VerifyVirtualMachine(string sessionToken, VerificationOperationData verificationOperationData);

        /// <summary>
        /// Only the token is in the path, so every detail of the sandbox restore comes from the
        /// FullTestRestoreOperationData body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/perform-sandboxrestore/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SandboxRestoreVirtualMachine(string sessionToken, FullTestRestoreOperationData fullTestRestoreOperationData);

        /// <summary>
        /// Only the token is in the path, so all restore parameters come from the
        /// RestoreOperationData body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/perform-restore/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse RestoreVirtualMachine(string sessionToken, RestoreOperationData restoreOperationData);

        /// <summary>
        /// operationGuid is required here. In GetOperationStatus the same segment may be left off.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "instructions/abort-operation/{sessionToken}/{operationGuid}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse AbortOperation(string sessionToken, string operationGuid);



        /// <summary>
        /// operationGuid defaults to null, so "activity/operation-status/T" calls this method with
        /// a null guid. The response type is JobStatusesResponse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "activity/operation-status/{sessionToken}/{operationGuid=null}", ResponseFormat = WebMessageFormat.Json)]
        JobStatusesResponse GetOperationStatus(string sessionToken, string operationGuid);



        /// <summary>
        /// For example, "reports/backup/T/R" yields filter "0", itemsToRetrieve "1", and null for
        /// both dates. To pass dateTimeTo, all four preceding optional segments must be given,
        /// because segments are matched by position.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate= "reports/backup/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}", ResponseFormat = WebMessageFormat.Json)]
        OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);
        
        /// <summary>
        /// This has the same template shape, defaults and response type as GetLastBackupDetails,
        /// with "offsitecopy" in place of "backup".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate= "reports/offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}", ResponseFormat = WebMessageFormat.Json)]
        OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);

        /// <summary>
        /// The defaults match the other report routes, but the result is an
        /// OperationRestoreDetailsResponse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "reports/restore/{sessionToken}/{lannotoVirtualMachineRef}/{filter=0}/{itemsToRetrieve=1}/{dateTimeFrom=null}/{dateTimeTo=null}", ResponseFormat = WebMessageFormat.Json)]
        OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string itemsToRetrieve, string dateTimeFrom, string dateTimeTo);



        // MSP functionality
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "msp/test/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse TestConnectionToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// This takes the same PortalAuthenticationData body as TestConnectionToMsp. Only the
        /// literal "connect" segment separates the two routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "msp/connect/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse ConnectToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// The request carries only the token and no body. The template gives the token no default.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "msp/unregister/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse UnregisterFromMsp(string sessionToken);

        /// <summary>
        /// This is a POST rather than a WebGet because it carries a PortalAuthenticationData body,
        /// which a WebGet operation cannot accept.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "msp/status/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse GetMspStatus(string sessionToken, PortalAuthenticationData portalAuthenticationData);

        /// <summary>
        /// This is a POST with just the token in the path and no body parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "msp/send-infrastructure/{sessionToken}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BaseResponse SendInfrastructureToMsp(string sessionToken);


        /// <summary>
        /// This is one of three operations without a session token. The literal "protocol/version"
        /// path can be called with a plain GET.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "protocol/version", ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetProtocolVersion();
        #endregion
    }
}
