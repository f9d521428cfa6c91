/*
 * Declares the JSON web routes of the offsite server's UI service and inherits the CMC,
 * replication and host contracts, so a class implementing it must answer all four groups of
 * routes. Each POST route takes its single argument as the bare JSON body, deserialized straight
 * into the named brief type. Each GET route takes its arguments from the URI path or query string.
 * Every reply is a SimpleResponse, so callers read every result from the same response shape.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	/// <summary>
	/// The offsite server's user-interface contract: the remote UI service (net.tcp, 36050) and
	/// the local UI service (the web endpoint of the UI program) both implement it, and the local
	/// one forwards each call to the remote one through a channel of this contract, casting it to
	/// the CMC, host and replication contracts it derives from. Every operation answers with a
	/// SimpleResponse in JSON; the routes are this build's, in the form of
	/// IOffsiteServerUiServiceReplication's.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerUiService
		: IOffsiteServerUiServiceCmc, IOffsiteServerUiServiceReplication, IOffsiteServerUiServiceHost
	{
		/// <summary>
		/// Bare body style means the request body is the ConnectionRequest object itself, not an
		/// object that wraps it under a parameter name.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "connection/test", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse TestConnection(ConnectionRequest connection);

		/// <summary>
		/// Takes the same body shape as TestConnection and only the route differs, so a client can
		/// test and then connect with one payload.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "connection/connect", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse Connect(ConnectionRequest connection);

		[OperationContract]
		[WebInvoke(UriTemplate = "connection/disconnect", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse Disconnect();

		[OperationContract]
		[WebInvoke(UriTemplate = "connection/heartbeat", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse Heartbeat();

		/// <summary>
		/// The name is taken from the last path segment, so a name that contains a slash would not
		/// match this template.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "globals/get/{name}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetGlobal(string name);

		/// <summary>
		/// Both values come from the query string, and WCF converts value to a bool, so a value
		/// other than true or false fails the request before the operation runs.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "globals/set?name={name}&value={value}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse SetGlobal(string name, bool value);

		[OperationContract]
		[WebInvoke(UriTemplate = "globals/aosmigrate", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAosMigrateGlobals();

		/// <summary>
		/// Posts a BackupLocationBrief, the same body type that location/verifynetwork takes.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "seed/vms", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetSeededVms(BackupLocationBrief seedLocationBrief);

		/// <summary>
		/// The customer id arrives as a path string rather than a number, so any parsing is left to
		/// the implementation.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/vms/{customerId}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAccountVms(string customerId);

		[OperationContract]
		[WebInvoke(UriTemplate = "seed/import", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse SeedImport(SeedImportBrief seedImportBrief);

		[OperationContract]
		[WebInvoke(UriTemplate = "seed/reverseexport", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse ReverseSeedExport(ReseedExportBrief reseedExportBrief);

		/// <summary>
		/// The job id travels as a path segment; aborting is a GET, so the call carries no body.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "jobs/abort/{id}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse AbortJob(string id);

		[OperationContract]
		[WebInvoke(UriTemplate = "accounts", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAccounts();

		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/{id}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetAccountById(string id);

		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/isunique/{username}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse IsUsernameUnique(string username);

		/// <summary>
		/// CreateAccount, UpdateAccount and ChangePassword all take an AccountBrief, and only the
		/// route tells the service which action to take on it.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/create", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse CreateAccount(AccountBrief account);

		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/update", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse UpdateAccount(AccountBrief account);

		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/changepassword", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse ChangePassword(AccountBrief account);

		/// <summary>
		/// Deletion is a GET with the id as the last path segment, so it needs no body.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "accounts/delete/{id}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse DeleteAccountById(string id);

		[OperationContract]
		[WebInvoke(UriTemplate = "location/drives", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetDriveList();

		/// <summary>
		/// ListDirectory and AddDirectory share the DirectoryBrief body, and the route decides
		/// between listing and creating.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "location/listdirectory", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse ListDirectory(DirectoryBrief location);

		[OperationContract]
		[WebInvoke(UriTemplate = "location/adddirectory", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse AddDirectory(DirectoryBrief location);

		[OperationContract]
		[WebInvoke(UriTemplate = "location/verifynetwork", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse VerifyNetworkBackupLocation(BackupLocationBrief backupLocationBrief);

		[OperationContract]
		[WebInvoke(UriTemplate = "history/operations", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetOperationHistory(ReportFilterBrief filter);

		/// <summary>
		/// Widget history takes no filter, unlike the operations history, which is posted with a
		/// ReportFilterBrief.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "history/widget", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetWidgetOperationHistory();

		[OperationContract]
		[WebInvoke(UriTemplate = "history/errors", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetErrorHistory(ReportFilterBrief filter);

		/// <summary>
		/// This GET sits one segment deeper than the POST on history/errors, so the two routes
		/// never clash.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "history/errors/{id}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetErrorJobDetails(string id);

		[OperationContract]
		[WebInvoke(UriTemplate = "dataverification/setting", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetDataVerificationSetting();

		/// <summary>
		/// The setting is read and saved on separate paths, setting and setting/save, rather than
		/// by one path with two methods.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "dataverification/setting/save", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse SaveDataVerificationSetting(DataVerificationSettingBrief setting);

		[OperationContract]
		[WebInvoke(UriTemplate = "dataverification/report", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetDataVerificationReport();

		[OperationContract]
		[WebInvoke(UriTemplate = "dataverification/dismiss", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse DismissAffectedVirtualMachine(AffectedVirtualMachineBrief affectedVirtualMachineBrief);

		[OperationContract]
		[WebInvoke(UriTemplate = "dataverification/status", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetDataVerificationStatus();

		/// <summary>
		/// This route and the next three post a single ReplicationHostDei, whereas the host
		/// contract's create and update take a list of them.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "host/testhostconnection", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse TestHostConnection(ReplicationHostDei host);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/cluster", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetCluster(ReplicationHostDei host);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/discover", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse DiscoverEnvironment(ReplicationHostDei host);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/vcenteraddress", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetVCenterAddress(ReplicationHostDei host);

		/// <summary>
		/// host/datastores/{hostId} is a GET for one id in the path, and host/datastores is a POST
		/// with a JSON array of HostBase; a client picks one host or several by the route it calls.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "host/datastores/{hostId}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetHostDatastores(string hostId);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/datastores", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetHostsDatastores(List<HostBase> hosts);

		[OperationContract]
		[WebInvoke(UriTemplate = "configbackup/hidepassword", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse ShouldHideConfigBackupPassword();

		/// <summary>
		/// The password travels in the JSON body of the POST, not in the URI.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "configbackup/password", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse SetConfigBackupPassword(ConfigBackupPasswordBrief configBackupPasswordBrief);

		[OperationContract]
		[WebInvoke(UriTemplate = "prerequisites", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetOffsiteProductPreReq();

		[OperationContract]
		[WebInvoke(UriTemplate = "profilemigration/start", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse StartProfileMigrationTool();
	}
}
