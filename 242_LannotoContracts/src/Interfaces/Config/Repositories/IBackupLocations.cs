/*
 * Write contract for backup locations over the read contract. It covers single, bulk and by-pool
 * create, update and delete, pool assignment, sharing details, credentials, and the offsite server
 * address and ports. The two using aliases bind BackupLocation and LocalBackupLocation to the
 * shared-contracts types. An alias takes precedence over a same-named type from an imported
 * namespace.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IBackupLocations : IBackupLocationsRead
	{
		string Create(BackupLocation backupLocation);
		bool HasBackupLocations();
		IEnumerable<string> Create(IEnumerable<BackupLocation> backupLocations);

		/// <summary>
		/// allowPoolId defaults to false; the bulk Update overload has no such flag.
		/// </summary>
		void Update(BackupLocation backupLocation, bool allowPoolId = false);

		void Update(IEnumerable<BackupLocation> backupLocations);

		/// <summary>
		/// Gives the mashup service credentials, this is the same as what the console uses to access the sharemounts
		/// </summary>
		void SetCredentials(string backupLocationId, string credentialId);

		void AssignPoolToBackupLocation(string poolId, string backupLocationId);

		void SetSharingDetails(LocalBackupLocation localBackupLocation);

		void ResetSharingDetails(LocalBackupLocation localBackupLocation);

		void SetSharingDetails(IEnumerable<LocalBackupLocation> localBackupLocations);

		/// <summary>
		/// Revokes the mashup service credentials
		/// </summary>
		void UnassignPoolFromBackupLocation(string backupLocationId);

		void Delete(string backupLocationId);

		void Delete(IEnumerable<string> backupLocationIds);

		void DeleteByPoolId(string poolId);

		bool SetOffsiteServerIPandPorts(string poolId, string serverAddress, string dataPort, string controlPort);

		bool ChangePoolId(string currentPoolId, string newPoolId);

		/// <summary>
		/// Maps a caller-built list of at-risk virtual machine summaries to a list of at-risk
		/// immutable backup locations.
		/// </summary>
		List<ImmutableBackupLocationAtRisk> GetImmutableBackupLocationsAtRisk(List<VirtualMachineSummaryImmutableAtRisk> vmsAtRisk);
	}
}
