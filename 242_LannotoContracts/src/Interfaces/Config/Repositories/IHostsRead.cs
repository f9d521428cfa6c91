/*
 * Read-only host queries that range from light HostBase and detail-only lookups to full Host
 * objects, by id, type, names, pool, cluster and license key. Every lookup here with an
 * includeRemoved flag defaults it to false.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IHostsRead
	{
		Host GetHostDetailsOnly(string hostId, bool includeRemoved = false);
		HostBase GetBase(string hostId, bool includeRemoved = false);
		List<Host> GetHostDetailsOnly(List<string> hostIds, bool includeRemoved = false);

		/// <summary>
		/// Both Get overloads are marked Obsolete as heavy calls. GetBase and GetHostDetailsOnly
		/// take the same id and includeRemoved arguments.
		/// </summary>
		[Obsolete("This is a heavy call and unless really needed use GetBase Method")]
		Host Get(string hostId, bool includeRemoved = false);
		string GetHostManagedById(string hostId);

		HostOperatingSystemType GetHostOperatingSystemType(string hostId);
		/// <summary>
		/// The parameterless overload returns a list of OS types rather than one host's type.
		/// </summary>
		List<HostOperatingSystemType> GetHostOperatingSystemType();

		IEnumerable<Host> GetWithVirtualMachineBasicDetails(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false);
		IEnumerable<HostBase> GetHostDetailsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false);
		IEnumerable<string> GetHostIdsOnly(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false);

		[Obsolete("This is a heavy call and unless really needed use GetBase Method")]
		IEnumerable<Host> Get(HostType hostType = HostType.Unknown, bool includeRemoved = false, bool includeRestoreHost = false);

		IEnumerable<Host> GetByNames(List<string> hostNames, bool includeRemoved = false, bool includeRestoreHost = false);
		IEnumerable<Host> GetByBackupLocationPoolId(string backupLocationPoolId, bool includeRemoved = false);
		IEnumerable<HostBase> GetHostDetailsOnlyByClusterId(string clusterId, bool includeRemoved = false);
		IEnumerable<Host> GetByClusterId(string clusterId, bool includeRemoved = false);
		IEnumerable<HostBase> GetByLicenseKey(string licenseKey, bool includeRemoved = false);
		/// <summary>
		/// Returns a count for each license key in the list passed in.
		/// </summary>
		Dictionary<string, int> GetCountByLicenseKeys(List<string> licenseKeys, bool includeRemoved = false);
		/// <summary>
		/// Unlike the includeRemoved flags in this interface, includeDeleted defaults to true.
		/// </summary>
		bool ExistsByAddress(string hostAddress, bool includeDeleted = true);

		void SetManagementServerConnectionDetailsForHost(HostBase host);
	}
}
