/*
 * Write contract for hosts over IHostsRead. It covers bulk create with cluster placement, base and
 * host-only lookups, full lookups by name or address, updates and deletes. It also has per-field
 * setters for concurrency, encryption key override, version, identifiers, OS type, accessibility,
 * token and license. Writes take HostDei records, while reads return Host or HostBase.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IHosts : IHostsRead
	{
		/// <summary>
		/// Takes the batch plus isStandAlone, isNewCluster and an optional HostClusterDei that
		/// defaults to null, and returns HostDei records.
		/// </summary>
		IEnumerable<HostDei> Create(IEnumerable<HostDei> hosts, bool isStandAlone, bool isNewCluster, HostClusterDei hostClusterDei = null);
		IEnumerable<string> GetHostClusterIds(List<string> hostIds);
		/// <summary>
		/// Both GetBase overloads include restore hosts by default, while GetBaseByNames and
		/// GetHostOnly exclude them by default. Callers switching between these should pass
		/// includeRestoreHost explicitly to get comparable results.
		/// </summary>
		List<HostBase> GetBase(bool includeRemoved = false, bool includeRestoreHost = true);
		List<HostBase> GetBase(IEnumerable<string> hostIds, bool includeRemoved = false, bool includeRestoreHost = true);
		IEnumerable<HostBase> GetBaseByNames(List<string> hostNames, bool includeRemoved = false, bool includeRestoreHost = false);
		IEnumerable<Host> GetHostOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false);

		/// <summary>
		/// Will return all levels of the host and its associated backups and pools deep.
		/// We must limit the use of these heavy calls.
		/// Tread lighter.
		/// </summary>
		Host GetByHostName(string hostname, bool includeRemoved = false, bool includeRestoreHost = false, bool getVirtualMachines = false, bool getPools = false);

		/// <summary>
		/// Returns a HashSet, so each name appears at most once in the result, whatever repeats the
		/// input list holds.
		/// </summary>
		HashSet<string> GetFoundHostNamesByHostName(List<string> hostnames);
		/// <summary>
		/// Will return all levels of the host and its associated backups and pools deep.
		/// We must limit the use of these heavy calls.
		/// Tread lighter.
		/// </summary>
		Host GetByHostAddress(string hostAddress, bool includeRemoved = false, bool includeRestoreHost = false, bool getVirtualMachines = false, bool getPools = false);
		IEnumerable<string> GetHostIdsByClusterId(string clusterId, bool includeRemoved = false);
		Dictionary<string, List<HostBase>> GetHostDetailsGroupedByCluster(IEnumerable<string> cluserIds, bool includeRemoved = false);

		void Update(HostDei host);
		void Update(IEnumerable<HostDei> hosts);
		/// <summary>
		/// Updates named fields of one host from a name-to-value map and reports the outcome as a
		/// bool.
		/// </summary>
		bool Update(string hostId, Dictionary<string, object> fields);
		bool UpdateLicenseKeyIdByLicenseKey(string oldLicenseKeyId, string licenseKeyId);
		/// <summary>
		/// deleteCredentials defaults to true, so callers who want the host's credentials kept must
		/// pass false.
		/// </summary>
		void Delete(string hostId, bool deleteCredentials = true);
		void Delete(IEnumerable<string> hostIds, bool deleteCredentials = true);

		void SetManagedByBackupAgentId(string hostId, string backupAgentId);
		void SetMaxConcurrency(string hostId, int maxConcurrency);
		void SetMaxOffsiteConcurrency(string hostId, int maxConcurrency);
		void SetEncryptionKeyOverride(string hostId, string encryptionKeyOverride);
		void SetVersion(string hostId, string version);
		void SetHostExternalIdentifier(string hostId, string hostExternalIdentifier);
		void SetHostOperatingSystemType(string hostId, HostOperatingSystemType hostOperatingSystemType);
		void SetAccessibilityStatus(string hostId, HostAccessibilityStatus status);
		void DeleteEncryptionKeyOverride(string hostId);
		void SetAuthenticationToken(string hostId, string token);
		void DeleteAuthenticationToken(string hostId);

		void SetLicense(string hostId, string licenseKey);
		void DeleteLicense(string hostId);
		bool ClearLicense(string licenseId);

		/// <summary>
		/// Overload of GetHostDetailsGroupedByCluster without a cluster id list.
		/// </summary>
		Dictionary<string, List<HostBase>> GetHostDetailsGroupedByCluster(bool includeRemoved = false);
	}
}
