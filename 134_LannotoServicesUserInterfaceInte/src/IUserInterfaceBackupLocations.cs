/*
 * Defines the WCF web contract for single backup locations: checking a location's status and
 * description, reading the backup location folder path, sharing a location by id, listing S3
 * regions for a location type and listing hosts for server replication. All results come back as a
 * SimpleResponse in JSON.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface {
	[ServiceContract]
	public interface IUserInterfaceBackupLocations {
		/// <summary>
		/// A POST because the BackupLocationBrief argument is a complex type, which WebGet could
		/// not bind from the query string.
		/// </summary>
		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetBackupLocationStatus(
			BackupLocationBrief backupLocationBrief,
			string hostId = "");

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetBackupLocationDescription(
			BackupLocationBrief backupLocationBrief);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetLannotoBackupLocationFolderPath();

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse ShareBackupLocation(
			string backupLocationId);

		[OperationContract, WebGet(ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetS3Regions(
			string backupLocationType);
		
		
		#region Server Replication

		[OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
		SimpleResponse GetServerReplicationHosts(int requestHostType, BackupLocationBrief backupLocationBrief);
		#endregion
	}
}
