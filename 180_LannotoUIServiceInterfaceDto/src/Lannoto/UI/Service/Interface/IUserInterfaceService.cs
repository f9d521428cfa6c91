/*
 * Declares the WCF web contract that a client reaches over HTTP with JSON. Each operation maps
 * either to a GET, whose arguments arrive as query-string values, or to a POST, whose arguments
 * travel in a JSON body. No UriTemplate is set, so each operation's address is its method name
 * under the endpoint's base address, with GET parameters appended as name=value pairs. Almost
 * every operation answers with a SimpleResponse; four return IEnumerable<TreeviewNode> directly
 * and GetHostStatuses returns nothing. On a POST, WrappedRequest makes the body an object with one
 * member per parameter, named exactly as the parameter; without it, the single parameter is the
 * whole body.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Interface
{
    /// <summary>
    /// The WebGet and WebInvoke attributes below only shape requests when the endpoint uses a web
    /// binding with WebHttpBehavior, for example when hosted by WebServiceHost. Without Name or
    /// Namespace, the contract takes the interface name and the default namespace.
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceService
    {
        /// <summary>
        /// A parameterless GET whose address is simply …/GetProductPrereq. The SimpleResponse comes
        /// back as bare JSON rather than inside an outer object, because no response wrapping is
        /// requested here or anywhere else in the contract.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetProductPrereq();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetProductBrandManager();

        /// <summary>
        /// Like the two operations above, this takes no arguments, so the request carries nothing
        /// but the address.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CheckForUpdates();

        /// <summary>
        /// Because the request is wrapped, the body is an object holding the brief under its
        /// parameter name, as in {"updateGlobalsBrief":{…}}, not the brief's fields at top level.
        /// SetDiagnosticsGlobals below follows the same rule, with the key diagnosticGlobalsBrief.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetUpdateGlobals(UpdateGlobalsBrief updateGlobalsBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetDiagnosticsGlobals(DiagnosticGlobalsBrief diagnosticGlobalsBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetDiagnosticsInfo();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHeartbeat();

        /// <summary>
        /// A bare POST with one parameter, so the entire JSON body is the ConnectionBrief itself,
        /// as in {…fields…}, not {"connection":{…}}. Compare SetUpdateGlobals above, where the same
        /// kind of single brief must be wrapped.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse AttemptConnect(ConnectionBrief connection);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetConnection();

        /// <summary>
        /// The flag travels in the query string, as in ForgetConnection?toggle=true. The value goes
        /// through WCF's query-string conversion to bool, so text that is not a boolean literal
        /// cannot be converted into the parameter.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ForgetConnection(bool toggle);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ChangeConnection();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetLanguage();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetAgentMachine();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetPathToLogs();

        /// <summary>
        /// WrappedRequest changes nothing for this request: a GET carries no body and the operation
        /// has no parameters. The response stays bare, because only the request side is wrapped.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetActiveJobs();

        /// <summary>
        /// refresh comes from the query string (GetCompletedJobs?refresh=true); GetCompletedJobSets
        /// below takes its flag the same way.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetCompletedJobs(bool refresh);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetCompletedJobSets(bool refresh);

        /// <summary>
        /// Both identifiers arrive as query-string values (PauseJob?jobId=…&amp;groupId=…), so the
        /// caller must percent-encode any URL-reserved characters in them. ResumeJob takes the same
        /// pair, while AbortJob takes only jobId.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse PauseJob(string jobId, string groupId);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResumeJob(string jobId, string groupId);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortJob(string jobId);

        /// <summary>
        /// A bare POST of one list, so the body is a JSON array of InstructionBrief objects with no
        /// outer object. An empty array [] is valid and binds to an empty list.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse VerifyInstructions(List<InstructionBrief> instructions);

        /// <summary>
        /// Takes the same JSON array as VerifyInstructions but is declared as
        /// IEnumerable&lt;InstructionBrief&gt;. The serializer therefore chooses the concrete
        /// collection type, and callers of the implementation see only the interface.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SendInstructions(IEnumerable<InstructionBrief> instructions);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DashboardShortcutStatus();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetUpcomingEvents();

        /// <summary>
        /// The five Plot operations share one request shape: a bare ChartQueryBrief forming the
        /// whole JSON body. One client-side query object can therefore be posted to any of them
        /// unchanged.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotBackupDriveStatus(ChartQueryBrief chartQueryBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotTotalBackupSizePerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotDataBackedUpPerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotAvgBackupDurationPerDay(ChartQueryBrief chartQueryBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PlotCompression(ChartQueryBrief chartQueryBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostAuthenticationToken(HostBrief hostBrief);

        /// <summary>
        /// Body is a bare JSON array of identifier strings, as in ["a","b"].
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse HostsExist(IEnumerable<string> hostIds);

        /// <summary>
        /// All four arguments are query-string values, as in
        /// GetHosts?checkType=true&amp;hostType=…&amp;loadClusterDetails=false&amp;checkConnectedLocations=false.
        /// hostType is declared int, so the query carries a number, not a name.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHosts(bool checkType, int hostType, bool loadClusterDetails, bool checkConnectedLocations);

        /// <summary>
        /// Two body parameters require the wrapped style, because a bare body can carry only one
        /// parameter. Example body: {"hostBriefs":[{…}],"pushNotifications":["…"]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CreateHost(List<HostBrief> hostBriefs, List<string> pushNotifications);

        /// <summary>
        /// The HostBrief must sit under the key hostBrief, as in {"hostBrief":{…}}.
        /// TestHostConnection and several other host operations take the same type bare, so the two
        /// body shapes are not interchangeable between these operations.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AddHostToCluster(HostBrief hostBrief);

        /// <summary>
        /// Wrapped body with two string arrays: {"hostIds":[…],"clusterIds":[…]}. Either may be an
        /// empty array.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse DeleteHost(List<string> hostIds, List<string> clusterIds);

        /// <summary>
        /// hostId is read from the query string (FlagStaleHost?hostId=…).
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse FlagStaleHost(string hostId);

        /// <summary>
        /// Wrapped like CreateHost, but hostBrief here is a single object rather than an array:
        /// {"hostBrief":{…},"pushNotifications":[…]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateHost(HostBrief hostBrief, List<string> pushNotifications);

        /// <summary>
        /// Both strings come from a wrapped body, {"hostId":"…","newLabel":"…"}, so the label does
        /// not need URL encoding.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateHostLabel(string hostId, string newLabel);

        /// <summary>
        /// A bare list, so the body is just a JSON array of host ids. DeleteHost above instead
        /// wraps its lists inside an object.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DiscoverUnconfiguredVirtualMachines(List<string> hostIds);

        /// <summary>
        /// Declared void, so the reply has no JSON body at all. Unlike every other operation here,
        /// no SimpleResponse is returned, and the caller gets only the HTTP status.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void GetHostStatuses();

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestMachineConnectionStatus(HostBrief hostBrief);

        /// <summary>
        /// Wrapped pair: {"hostBrief":{…},"checkExistence":true}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse TestHostOnline(HostBrief hostBrief, bool checkExistence);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestHostConnection(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse VerifyNewCluster(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetManagementServerAddress(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestSubAgentVersion(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PushSubAgent(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DetectCluster(HostBrief hostBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetVirtualMachineCount(HostBrief hostBrief);

        /// <summary>
        /// A bare single string, so the body is a JSON string literal with its quotes, as in
        /// "someName", not an object. UploadErrorReport further down wraps its single string
        /// instead.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetGlobalState(string name);

        /// <summary>
        /// The matching setter is a GET, not a POST like GetGlobalState. Both name and state come
        /// from the query string: SetGlobalState?name=…&amp;state=true.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetGlobalState(string name, bool state);

        /// <summary>
        /// A POST that declares no parameters, so nothing is bound from whatever body the client
        /// sends.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetGlobalStateAlreadyAutoCreatedHost();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequireClusterNodesCredentials();

        /// <summary>
        /// These three values are read from a wrapped JSON body, for example
        /// {"domain":"x","username":"y","password":"z"}, so they stay out of the request URL.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ProcessClusterNodesCredentials(string domain, string username, string password);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SaveUnconfiguredHostToSession(HostBrief hostBrief);

        /// <summary>
        /// Differs by one letter from GetHostDatastores below. This one is a parameterless GET,
        /// while the other is a POST taking a single bare HostBrief.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetHostsDatastores();

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHostDatastores(HostBrief hostBrief);

        /// <summary>
        /// The same bare single-HostBrief body is used by TestMachineConnectionStatus,
        /// TestHostConnection, VerifyNewCluster, GetManagementServerAddress, TestSubAgentVersion,
        /// PushSubAgent, DetectCluster and GetVirtualMachineCount above.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DiscoverEnvironment(HostBrief hostBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetSummaryNodes(string hostId);

        /// <summary>
        /// Two query flags:
        /// GetInfrastructureTree?plotVirtualMachines=true&amp;configuredOnly=false.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetInfrastructureTree(bool plotVirtualMachines, bool configuredOnly);

        /// <summary>
        /// Three query values: one bool and two identifiers. The identifiers need percent-encoding
        /// if they contain reserved characters.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetVmSummaryUpdate(bool isPrimary, string clusterId, string virtualMachineSystemId);

        /// <summary>
        /// A deleting operation exposed as a GET. clusterId and virtualMachineSystemId are read
        /// from the query string, so the whole request is a plain URL.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse DeleteVirtualMachine(string clusterId, string virtualMachineSystemId);

        /// <summary>
        /// Bare JSON array of ClusterVmIdentifierBrief objects forms the whole body.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetVmBackupSettings(List<ClusterVmIdentifierBrief> clusterVmIdentifiers);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse HasDefaultRetentionDays(bool offsite);

        /// <summary>
        /// options is an unstructured string in the query. If it holds structured text such as
        /// JSON, the caller must URL-encode it so that characters like &amp;, = and # survive.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetArchivedOperations(string options, bool includeVmWare, bool includeHyperV);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetErrorHistory(string options);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetLatestErrorNotifications();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetErrorNotificationsByJobId(string jobId);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetErrorNotificationById(string id);

        /// <summary>
        /// The schedule is selected by an id string from the query (GetBackupSchedule?id=…);
        /// GetSubscribers takes the same single id.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupSchedule(string id);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetSubscribers(string id);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupSchedules(bool enabledOnly);

        /// <summary>
        /// Create, Update and Calculate all take one bare BackupScheduleItemBrief as the whole
        /// body; UpsertBackupSchedules below takes a bare array of the same type.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CreateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpdateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CalculateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertBackupSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs);

        /// <summary>
        /// Four parameters in one wrapped body:
        /// {"backupScheduleItemBriefs":[…],"vmFilter":[…],"month":…,"year":…}. month and year are
        /// plain JSON numbers bound to int, and nothing in this contract limits their range.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetPreviewDatesForSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs, List<SummaryVirtualMachineBrief> vmFilter, int month, int year);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetSandboxRestoreSetting(string id);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetSandboxRestoreSettings();

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);

        /// <summary>
        /// Deletion takes the whole SandboxRestoreSettingBrief as a bare body, not just an id. This
        /// matches the Create and Update operations above it.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertSandboxRestoreSettings(List<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs);

        /// <summary>
        /// The flag is a query value; no BodyStyle is given, which makes no difference for a GET.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetAllBackupLocationPools(bool mapSubscribers);

        /// <summary>
        /// Two query flags: GetBackupLocationPools?isPrimary=true&amp;mapSubscribers=false.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetBackupLocationPools(bool isPrimary, bool mapSubscribers);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupLocationPool(string backupLocationPoolId);

        /// <summary>
        /// Deletion is a GET with the pool id in the query string
        /// (DeleteBackupLocationPool?backupLocationPoolId=…).
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DeleteBackupLocationPool(string backupLocationPoolId);

        /// <summary>
        /// The wrapper key is the parameter name, backupLocationPool, not the type name:
        /// {"backupLocationPool":{…}}. UpdateBackupLocationPool uses the same key.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CreateBackupLocationPool(BackupLocationPoolBrief backupLocationPool);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateBackupLocationPool(BackupLocationPoolBrief backupLocationPool);

        /// <summary>
        /// Although the name is singular, this takes a list, wrapped under
        /// backupLocationPoolBriefs: {"backupLocationPoolBriefs":[…]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpsertBackupLocationPool(List<BackupLocationPoolBrief> backupLocationPoolBriefs);

        /// <summary>
        /// The = "" default is a C# optional parameter, which compilers insert at call sites. It
        /// therefore applies to code calling this interface directly, not to the JSON body of an
        /// HTTP request.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupLocationStatus(BackupLocationBrief backupLocationBrief, string hostId = "");

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetBackupLocationDescription(BackupLocationBrief backupLocationBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetLannotoBackupLocationFolderPath();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetAllAvailableRetentionPolicies();

        /// <summary>
        /// Bare JSON array of RetentionPolicyBrief objects.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertNewRetentionPolicies(List<RetentionPolicyBrief> retentionPolicyBriefs);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetAvailableBackupRetentionPolicies(bool secondary);

        /// <summary>
        /// Both values come from the query string:
        /// SaveBackupRetentionPolicyToSession?policy=…&amp;secondary=true. policy is declared int.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SaveBackupRetentionPolicyToSession(int policy, bool secondary);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SetRetentionNotificationSeen();

        /// <summary>
        /// UpsertVmExcludedDrives and DiscoverVirtualMachineDrives each take one bare
        /// BackupSettingsBrief.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UpsertVmExcludedDrives(BackupSettingsBrief backupSettingsBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DiscoverVirtualMachineDrives(BackupSettingsBrief backupSettingsBrief);

        /// <summary>
        /// Two identifiers in the query: SnapshotExists?hostId=…&amp;virtualMachineSystemId=….
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SnapshotExists(string hostId, string virtualMachineSystemId);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CreateNewDirectory(CreateNewDirectoryParameters directoryParameters);

        /// <summary>
        /// Returns the TreeviewNode sequence itself, serialized as a JSON array, with no
        /// SimpleResponse around it. directoryPath travels in the query, so separators and spaces
        /// must be URL-encoded. The = true default binds only for direct C# callers, not for HTTP
        /// requests.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> ListDirectory(string directoryPath, string hostId, bool ignoreHiddenOrSystem = true);

        /// <summary>
        /// Wrapped three-parameter body: {"refreshCache":true,"refreshTimeout":…,"hostBrief":{…}}.
        /// refreshTimeout is an int, and this contract states no unit for it.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListLogicalDrives(bool refreshCache, int refreshTimeout, HostBrief hostBrief);

        /// <summary>
        /// Reading uses a parameterless GET, while setting goes through the wrapped POST declared
        /// next.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetMasterEncryptionKey();

        /// <summary>
        /// The key is read from a wrapped JSON body, for example {"key":"x"}, so it stays out of the
        /// request URL.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SetMasterEncryptionKey(string key);

        /// <summary>
        /// Unlike the bare list operations elsewhere, this single list is wrapped:
        /// {"configuredBackupLocations":[…]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetConfiguredVirtualMachinesForRestore(List<BackupLocationBrief> configuredBackupLocations);

        /// <summary>
        /// Wrapped pair: one BackupLocationBrief under backupLocationBrief and an array under
        /// selectedVirtualMachines.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetRestoreInfoFromBackupLocation(BackupLocationBrief backupLocationBrief, List<VirtualMachineRestoreDetailsBrief> selectedVirtualMachines);

        /// <summary>
        /// All three strings are read by name from a wrapped JSON body, so the key stays out of the
        /// request URL.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ValidateDecryptionKey(string virtualMachineSystemId, string decryptionKey, string ecHash);

        /// <summary>
        /// Five wrapped members, including three briefs and two plain id strings. Each member name
        /// must match its parameter name exactly for binding.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListVirtualDisks(ListVirtualDiskBrief virtualDiskBrief, HostBrief hostBrief, BackupLocationBrief backupLocationBrief, string hostId, string virtualMachineSystemId);

        /// <summary>
        /// Wrapped body: {"openVirtualDiskBrief":{…},"hostId":"…","virtualMachineSystemId":"…"}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse OpenVirtualDisk(OpenVirtualDiskBrief openVirtualDiskBrief, string hostId, string virtualMachineSystemId);

        /// <summary>
        /// virtualDiskId is the string key shared by CloseVirtualDisk, ListValidPartitions,
        /// EndOperation, GetDirectoryList, GetFileList and GetFlrBrowser. Here it is passed in the
        /// query string.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CloseVirtualDisk(string virtualDiskId);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListValidPartitions(string virtualDiskId);

        /// <summary>
        /// OpenPartition and ClosePartition both take a bare PartitionBrief rather than an id.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse OpenPartition(PartitionBrief partitionBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ClosePartition(PartitionBrief partitionBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse EndOperation(string virtualDiskId);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ExtractRuleset(ExtractRulesetBrief extractRulesetBrief);

        /// <summary>
        /// Like ListDirectory, this returns a bare JSON array of TreeviewNode, not a
        /// SimpleResponse. GetFlrBrowser and GetExchangeSubFolders below do the same.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetDirectoryList(string virtualDiskId, string directoryPath);

        /// <summary>
        /// Takes only a column number and a direction, with no virtualDiskId or path, unlike
        /// GetFileList. SortExchangeItemList has the same shape.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SortFileList(int column, bool isAscending);

        /// <summary>
        /// Paging values come from the query, as in
        /// GetFileList?virtualDiskId=…&amp;directoryPath=…&amp;page=2&amp;amount=50. This contract
        /// does not state whether page counts from zero or one.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetFileList(string virtualDiskId, string directoryPath, int page, int amount);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetFlrBrowser(string virtualDiskId, string directoryPath);

        /// <summary>
        /// Wrapped four-member body mixing two briefs with the hostId and virtualMachineSystemId
        /// strings, as in ListVirtualDisks.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse InitializeExchangeStream(ExchangeStreamBrief exchangeStreamBrief, BackupLocationBrief backupLocationBrief, string hostId, string virtualMachineSystemId);

        /// <summary>
        /// lastVerificationToken is a long, so query values outside the int range still bind. max
        /// is an int.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeMailboxes(int max, long lastVerificationToken);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequestTreeSubNodes(ExchangeItemIdBrief exchangeItemIdBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeSubNode(string treeId);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequestExchangeEmailPreviews(ExchangeTreeNodeBrief exchangeTreeNodeBrief);

        /// <summary>
        /// Three int query values: page, amount and folderSubCount.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeItemPage(int page, int amount, int folderSubCount);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetExchangeSubFolders(string treeId, string currentPath);

        /// <summary>
        /// A single list, wrapped under rulesetBatch: {"rulesetBatch":[…]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse BatchRulesetItems(List<ExchangeItemIdBrief> rulesetBatch);

        /// <summary>
        /// destination is read from the query string, so a file-system path must be URL-encoded.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ExchangeExtract(string destination);

        /// <summary>
        /// ResetExchangeExtractionList, CancelExchangeExtraction and ResetExchange are
        /// parameterless GETs.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetExchangeExtractionList();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CancelExchangeExtraction();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetExchange();

        /// <summary>
        /// The ExchangeItemIdBrief is wrapped under exchangeItemIdBrief here, as in
        /// RequestTreeSubNodes above.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetFullExchangeEmail(ExchangeItemIdBrief exchangeItemIdBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SortExchangeItemList(int column, bool isAscending);

        /// <summary>
        /// notificationType is an int query value.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetNotificationSettings(int notificationType);

        /// <summary>
        /// Both parameters have the same type, so only the member names
        /// emailNotificationSettingsBrief and eventLogNotificationSettingsBrief tell them apart.
        /// Swapping the keys swaps the settings. UpdateNotificationSettings uses the same two keys.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CreateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief);

        /// <summary>
        /// One bare NotificationSettingsBrief forms the whole body, unlike the wrapped pair above.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SendTestEmail(NotificationSettingsBrief notificationSettingsBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ReloadNotificationSettings();

        /// <summary>
        /// StartFromScratch, GetResetFlagsForChangeInSettings and FreeSpace each take a bare JSON
        /// array of their brief type.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse StartFromScratch(List<ResetParametersBrief> resetParametersBriefs);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetResetFlagsForChangeInSettings(List<BackupSettingsBrief> backupSettingsBriefs);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetResetFlagsForChangeInEncryptionKey();

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse FreeSpace(List<VirtualMachineFreeSpaceBrief> virtualMachineFreeSpaceBriefs);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetLicenseDetailsForHost(HostBrief hostBrief);

        /// <summary>
        /// Wrapped pair: {"hostBrief":{…},"signedLicenseKey":"…"}. The key is carried in the body
        /// rather than the URL.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AssignLicenseKeyToHost(HostBrief hostBrief, string signedLicenseKey);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse UnassignLicenseKeyFromHost(HostBrief hostBrief);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetLicenseOverview();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveAhbInstances();

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse TestInstanceConnection(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        /// <summary>
        /// TestInstanceConnection, AddAhbInstance, RemoveAhbInstance and RefreshAhbInstance all
        /// wrap one brief under minifiedCmcInstanceBrief.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AddAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RemoveAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        /// <summary>
        /// Two briefs of the same type, told apart only by the keys oldCmcInstanceBrief and
        /// minifiedCmcInstanceBrief.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateAhbInstance(MinifiedCmcInstanceBrief oldCmcInstanceBrief, MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RefreshAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        /// <summary>
        /// Wrapped pair: {"minifiedCmcInstanceBrief":{…},"hostId":"…"}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetHostReconnectionStatus(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief, string hostId);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveAgentInstances();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse StartCmcFromScratch();

        /// <summary>
        /// licenseValue is an int query value: RetrieveLiveChatStatus?licenseValue=….
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveLiveChatStatus(int licenseValue);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InitiateErrorReportGeneration(ErrorReportRequestBrief errorReportRequestBrief);

        /// <summary>
        /// This single string is wrapped, so the body is {"pathToErrorReport":"…"}, not the bare
        /// string literal that GetGlobalState expects.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UploadErrorReport(string pathToErrorReport);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortErrorReportUpload();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortErrorReportGeneration();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveVirtualMachineBackupSettings();

        /// <summary>
        /// Two wrapped arrays: {"backupSettingsBriefs":[…],"resetFlagBriefs":[…]}.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpsertVirtualMachineBackupSettings(List<BackupSettingsBrief> backupSettingsBriefs, List<ResetFlagBrief> resetFlagBriefs);

        /// <summary>
        /// The same BackupSettingsBrief type as UpsertVmExcludedDrives, but here it is a list
        /// wrapped under backupSettingsBriefs.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse PushVssAgent(List<BackupSettingsBrief> backupSettingsBriefs);

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspTestConnection(MspCredentialBrief mspCredentials);

        /// <summary>
        /// Wrapped pair with the credentials brief under mspCredentials and a boolean
        /// allowManagement. MspTestConnection wraps only mspCredentials.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspConnect(MspCredentialBrief mspCredentials, bool allowManagement);

        /// <summary>
        /// currentConnectionStatus is an int from the query string.
        /// </summary>
        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspSetGlobals(int currentConnectionStatus);

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspGetCurrentGlobals();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspUnregister();

        [OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveRegisterWelcomeMessage();
    }
}
