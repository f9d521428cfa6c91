using RenvaNor.Contracts.CloudStorage.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace RenvaNor.Contracts.CloudStorage.Interfaces
{
	/// <summary>
	/// Disposable, so callers should dispose of it after use. Most per-VM calls need a session id
	/// from StartCloudSession.
	/// </summary>
	public interface ICloudStorageProvider : IDisposable
	{
		void TestConnection(CloudAccountDetails account);

		/// <summary>
		/// Keys use identifier equality, which ignores case in all three parts.
		/// </summary>
		Dictionary<CloudVirtualMachineIdentifier, List<CloudRealmSelector>> GetRealmsForVirtualMachines(CloudAccountDetails account, IEnumerable<CloudVirtualMachineIdentifier> vmIdentifiers);

		CloudAvailableRealmsResponse GetAvailableRealms(CloudAccountDetails account);

		List<CloudVirtualMachineRetentionPolicy> GetRetentionPolicies(CloudAccountDetails account);

		IEnumerable<CloudVirtualMachineIdentifier> ListVirtualMachines(CloudAccountDetails account);

		/// <summary>
		/// Lists by session rather than by account, so a session must already have been started.
		/// </summary>
		IEnumerable<CloudVirtualMachineIdentifier> ListVirtualMachines(Guid sessionId);

		IEnumerable<CloudVirtualMachineDetails> ListVirtualMachineDetails(CloudAccountDetails account);

		/// <summary>
		/// When vmIdentifier is null, the VM is taken from the session.
		/// </summary>
		IEnumerable<DateTime> GetVirtualMachineBackupVersions(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		/// When vmIdentifier is null, the VM is taken from the session.
		/// </summary>
		void DeleteVm(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///		<para>starts a session for the specified realm and VM</para>
		///		<para>must be called BEFORE all other methods except <see cref="GetAvailableRealms(CloudAccountDetails)"/></para>
		/// </summary>
		/// <param name="account"></param>
		/// <param name="sessionType"></param>
		/// <param name="realmSelector"></param>
		/// <param name="vmIdentifier"></param>
		/// <param name="allowRealmCreation">if true, the server can create a new trunk and mapping db if needed (only in session type backup)</param>
		/// <param name="resetPermissionGranted">true if the user has explicitly allowed to reset the realm. If false, the server will not reset. If true, the server will reset if needed.</param>
		/// <param name="vmName">the name of the vm to register/update in the cloud db</param>
		/// <param name="hostId">the id of the host to register/update in the cloud db</param>
		/// <param name="hostName">the name of the host to register/update in the cloud db</param>
		/// <returns>the request ID to send back when doing some backup blob operation</returns>
		CloudStartSessionResponse StartCloudSession(CloudAccountDetails account, CloudEnums.SessionType sessionType, CloudRealmSelector realmSelector, CloudVirtualMachineIdentifier vmIdentifier, bool allowRealmCreation, bool resetPermissionGranted, string vmName = null, string hostId = null, string hostName = null);

		/// <summary>
		///		<para>starts a session to control certain things that apply to the complete cloud account (e.g. AvailableRealms or RetentionPolicies).
		///		The vmIdentifier, vmName, hostId and hostName parameters are not used.
		///		This method doesn't see the vms of customers. It doesn't allow to control their backup realms.</para>
		///		<para>must be called BEFORE <see cref="GetAvailableRealms(CloudAccountDetails)"/> and <see cref="UpdateRetentionPolicy(CloudAccountDetails, List{CloudVirtualMachineRetentionPolicy})"/></para>
		/// </summary>
		/// <param name="account"></param>
		/// <param name="sessionType"></param>
		/// <param name="realmSelector"></param>
		/// <returns>the request ID to send back when doing some backup blob operation</returns>
		CloudStartSessionResponse StartCloudSession(CloudAccountDetails account, CloudEnums.SessionType sessionType, CloudRealmSelector realmSelector);

		/// <summary>
		///		<para>renews the session to prevent from timeout</para>
		/// </summary>
		/// <param name="sessionId">session id</param>
		void RenewCloudSession(Guid sessionId);

		/// <summary>
		///		<para>ends the cloud session / releases the lock on the files</para>
		///		<para>SHOULD be called after the operation has completed (or after it failed)</para>
		/// </summary>
		/// <param name="sessionId">session id</param>
		void EndCloudSession(Guid sessionId);

		/// <summary>
		///     <para>request is optional because it is only used forBlobs</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="versionTimeStamp"></param>
		/// <param name="vmIdentifier"></param>
		/// <returns></returns>
		bool ExistsMappingDb(Guid sessionId, DateTime versionTimeStamp, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="versionTimeStamp"></param>
		/// <param name="downloadResult"></param>
		/// <param name="vmIdentifier"></param>
		void DownloadMappingDb(Guid sessionId, DateTime versionTimeStamp, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="versionTimeStamp"></param>
		/// <param name="stream"></param>
		/// <param name="compareMd5"></param>
		/// <param name="vmIdentifier"></param>
		void UploadMappingDb(Guid sessionId, DateTime versionTimeStamp, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used forBlobs</para>
		/// </summary>
		void DeleteMappingDb(Guid sessionId, DateTime versionTimeStamp, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		bool ExistsLifetimeDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		/// This overload has no VM parameter, so the VM is resolved from the session.
		/// </summary>
		void DownloadLifetimeDb(Guid sessionId, Stream downloadResult);

		void DownloadLifetimeDb(Guid sessionId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void UploadLifetimeDb(Guid sessionId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DeleteLifetimeDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		bool ExistsBackupData(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DownloadBackupData(Guid sessionId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void UploadBackupDataDb(Guid sessionId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DeleteBackupDataDb(Guid sessionId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		bool ExistsConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DownloadConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, Stream downloadResult, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void UploadConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, Stream stream, bool compareMd5 = false, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DeleteConfigFile(Guid sessionId, DateTime versionTimeStamp, string cfgId, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		void DeleteMappingsAndConfigs(Guid sessionId, DateTime timestamp, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		///     <para>request is optional because it is only used for Blobs</para>
		/// </summary>
		bool ExistsFile(Guid sessionId, string blobName, CloudVirtualMachineIdentifier vmIdentifier = null);

		/// <summary>
		/// </summary>
		/// <param name="sessionId"> </param>
		/// <param name="blockId"> </param>
		/// <param name="data"> </param>
		/// <param name="treatedChecksum"></param>
		/// <param name="checkExistsFirstAndCompareMd5"> </param>
		/// <returns></returns>
		bool UploadBlock(Guid sessionId, string blockId, byte[] data, byte[] treatedChecksum, bool checkExistsFirstAndCompareMd5 = false);

		void DownloadBlock(Guid sessionId, string blockId, Stream block);

		void DeleteBlock(Guid sessionId, string blockId);

		/// <summary>
		/// Deletes a set of blocks in one call. An empty sequence gives no ids to delete.
		/// </summary>
		void DeleteBlocks(Guid sessionId, IEnumerable<string> blockIds);

		/// <summary>
		/// Nullable result, so null can be returned when no retention time is recorded.
		/// </summary>
		DateTime? GetLastRetentionTime(Guid sessionId);

		/// <summary>
		/// Takes no time argument, so the time recorded is chosen by the provider.
		/// </summary>
		void SetLastRetentionTime(Guid sessionId);

		/// <summary>
		///		<para>updates the retention policy of the specified realm</para>
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="retentionDays"></param>
		void UpdateRetentionPolicy(Guid sessionId, int retentionDays);

		/// <summary>
		///		<para>updates the retention policies of the entire account</para>
		/// </summary>
		/// <param name="account"></param>
		/// <param name="vmPolicies"></param>
		void UpdateRetentionPolicy(CloudAccountDetails account, List<CloudVirtualMachineRetentionPolicy> vmPolicies);
	}
}
