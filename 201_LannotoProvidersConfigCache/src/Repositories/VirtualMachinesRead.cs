/*
 * Answers virtual machine queries from the configuration cache by filtering its VirtualMachine and
 * Host collections and converting entries with VirtualMachineMapper. Full lookups resolve a VM's
 * primary, secondary and replication pool ids into backup location pools through the private
 * GetBackupLocation overloads, while the cluster, host and licence lookups pass null for all three
 * pools. Cluster lookups first collect the ids of the cluster's hosts and then choose the VM by
 * system id among them. Members for data the cache does not hold throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.BackupLocation;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Config.Cache.Repositories
{
	public class VirtualMachinesRead : IVirtualMachinesRead
	{
		private readonly IConfigCacheDatabase configurationDatabase;

		public VirtualMachinesRead(IConfigCacheDatabase configurationDatabase)
		{
			if (configurationDatabase == null) throw new ArgumentNullException(nameof(configurationDatabase));
			this.configurationDatabase = configurationDatabase;
		}

		/// <summary>
		/// Returns null rather than an empty list when there are no ids, and keeps the order of
		/// poolIds; each id is resolved by the single-id overload below.
		/// </summary>
		private List<BackupLocationPool> GetBackupLocation(List<string> poolIds)
		{
			if (poolIds == null)
				return null;

			var backupLocXs = new List<BackupLocationPool>();
			foreach (var id in poolIds)
				backupLocXs.Add(GetBackupLocation(id));

			return backupLocXs;
		}

		/// <summary>
		/// Matches the pool id exactly and case-sensitively; when no cached pool matches, the
		/// mapper receives null.
		/// </summary>
		private BackupLocationPool GetBackupLocation(string poolId)
		{
			var backupLocationPoolQ = configurationDatabase.BackupLocationPool
				.FirstOrDefault(bp => poolId == bp.BackupLocationPoolId);

			var backupLocationPool = BackupLocationMapper.ToBackupLocationPool(backupLocationPoolQ, configurationDatabase);
			return backupLocationPool;
		}

		/// <summary>
		/// Returns null for an unknown id, compared with invariant-culture rules ignoring case;
		/// otherwise fills all three pool slots.
		/// </summary>
		public VirtualMachine Get(string virtualMachineDbId, bool includeRemovedHosts = false)
		{
			var virtualMachine = configurationDatabase.VirtualMachine.FirstOrDefault(w => w.Id.Equals(
				virtualMachineDbId, StringComparison.InvariantCultureIgnoreCase));

			if (virtualMachine == null)
				return null;

			var primaryBackupLocationPool = GetBackupLocation(virtualMachine.PrimaryBackupLocationPoolFk);
			var secondaryBackupLocationPool = GetBackupLocation(virtualMachine.SecondaryBackupLocationPoolFks);
			var replicaBackupLocationPool = GetBackupLocation(virtualMachine.ReplicationBackupLocationPoolFk);

			var dataVm = VirtualMachineMapper.ToVirtualMachine(
				virtualMachine, primaryBackupLocationPool, secondaryBackupLocationPool, replicaBackupLocationPool);

			return dataVm;
		}

		/// <summary>
		/// Builds a pool-free VM from the cached entry; BackupSettings goes through Clone while
		/// every other field is assigned directly.
		/// </summary>
		public VirtualMachineBase GetVirtualMachine(string virtualMachineDbId, bool includeRemovedHosts = false, bool getSecondaryPoolIds = false)
		{
			var vm = configurationDatabase.VirtualMachine.FirstOrDefault(w => w.Id.Equals(
				virtualMachineDbId, StringComparison.InvariantCultureIgnoreCase));

			if (vm == null)
				return null;

			return new VirtualMachineBase()
			{
				ID = vm.Id,
				HostId = vm.HostId,
				BackupSettings = vm.BackupSettings.Clone(),
				EncryptionKeyOverride = vm.EncryptionKeyOverride,
				HostLabel = vm.HostLabel,
				LastKnowNodeCache = vm.LastKnowNodeCache,
				VirtualMachineName = vm.VirtualMachineName,
				VirtualMachineSystemId = vm.VirtualMachineSystemId,
				VirtualMachineType = vm.VirtualMachineType,
				LicenseId = vm.LicenseId
			};
		}

		/// <summary>
		/// hostIds is a lazy query, re-run as FirstOrDefault tests each VM. Hosts marked Removed
		/// are left out unless includeRemovedHosts is true, so a VM whose only host in the cluster
		/// is removed is found only with that flag. With no match, the mapper receives null.
		/// </summary>
		public VirtualMachine GetByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false)
		{
			var hostIds = configurationDatabase.Host.Where(w => w.ClusterFk.Equals(
					clusterVmIdentifier.ClusterId, StringComparison.InvariantCultureIgnoreCase) &&
				(includeRemovedHosts || !w.Removed)).Select(s => s.Id);

			var dataVm = VirtualMachineMapper.ToVirtualMachine(
				configurationDatabase.VirtualMachine.FirstOrDefault(w => w.VirtualMachineSystemId.Equals(
				  clusterVmIdentifier.VirtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase)
				  && hostIds.Contains(w.HostId)), null, null, null);

			return dataVm;
		}

		/// <summary>
		/// Same search as above, but hosts count whether or not they are marked Removed.
		/// </summary>
		public VirtualMachine GetVmDetailsOnlyByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier)
		{
			var hostIds = configurationDatabase.Host.Where(w => w.ClusterFk.Equals(
					clusterVmIdentifier.ClusterId, StringComparison.InvariantCultureIgnoreCase)).Select(s => s.Id);

			var dataVm = VirtualMachineMapper.ToVirtualMachine(
				configurationDatabase.VirtualMachine.FirstOrDefault(w => w.VirtualMachineSystemId.Equals(
				  clusterVmIdentifier.VirtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase)
				  && hostIds.Contains(w.HostId)), null, null, null);

			return dataVm;
		}

		/// <summary>
		/// Uses the mapper's collection overload, so no pools are resolved.
		/// </summary>
		public IEnumerable<VirtualMachine> GetByClusterId(string clusterId, bool includeRemovedHosts = false)
		{
			var hostIds = configurationDatabase.Host.Where(w => w.ClusterFk.Equals(
					clusterId, StringComparison.InvariantCultureIgnoreCase) &&
				(includeRemovedHosts || !w.Removed)).Select(s => s.Id);

			return VirtualMachineMapper.ToVirtualMachine(
				configurationDatabase.VirtualMachine.Where(w => hostIds.Contains(w.HostId)));
		}

		/// <summary>
		/// Resolves pools for every VM with one cache scan per pool id; ToList forces all of that
		/// work to happen here.
		/// </summary>
		public IEnumerable<VirtualMachine> Get(bool includeRemovedHosts = false)
		{
			var allVMs = configurationDatabase.VirtualMachine.Select(vm =>
				VirtualMachineMapper.ToVirtualMachine(
					vm,
					GetBackupLocation(vm.PrimaryBackupLocationPoolFk),
					GetBackupLocation(vm.SecondaryBackupLocationPoolFks),
					GetBackupLocation(vm.ReplicationBackupLocationPoolFk))
			);

			return allVMs.ToList();
		}

		/// <summary>
		/// Matches the host id with invariant-culture rules ignoring case; pools are left null and
		/// the list is built immediately.
		/// </summary>
		public IEnumerable<VirtualMachine> GetByHostId(string hostId, bool includeRemovedHosts = false)
		{
			return configurationDatabase.VirtualMachine.Where(
				w => w.HostId.Equals(hostId, StringComparison.InvariantCultureIgnoreCase))
				.Select(
					vm =>
						VirtualMachineMapper.ToVirtualMachine(
							vm,
							null,
							null,
							null)).ToList();
		}

		/// <summary>
		/// Same as GetByHostId except that the host id comparison is ordinal ignoring case.
		/// </summary>
		public IEnumerable<VirtualMachine> GetBasicDetailsOnlyByHostId(string hostId)
		{
			return configurationDatabase.VirtualMachine.Where(
					w => w.HostId.Equals(hostId, StringComparison.OrdinalIgnoreCase))
				.Select(
					s =>
						VirtualMachineMapper.ToVirtualMachine(
							s,
							null,
							null,
							null)).ToList();
		}

		/// <summary>
		/// Same search as GetVmDetailsOnlyByClusterVmIdentifier, ignoring the Removed flag, and
		/// returns the full VirtualMachine as its base type.
		/// </summary>
		public VirtualMachineBase GetBaseByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false)
		{
			var hostIds = configurationDatabase.Host.Where(w => w.ClusterFk.Equals(
				clusterVmIdentifier.ClusterId, StringComparison.InvariantCultureIgnoreCase)).Select(s => s.Id);

			var dataVm = VirtualMachineMapper.ToVirtualMachine(
				configurationDatabase.VirtualMachine.FirstOrDefault(w => w.VirtualMachineSystemId.Equals(
					clusterVmIdentifier.VirtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase) && hostIds.Contains(w.HostId)), null, null, null);

			return dataVm;
		}
	

		// The interface members below are answered from the cached VMs and hosts; what the cache
		// does not hold (summaries, metrics, pool memberships by type) is not supported here.
		public List<VirtualMachine> Get(IEnumerable<string> virtualMachineDbIds, bool includeRemovedHosts = false)
		{
			// Ids not found are dropped, so the list can be shorter than the input; the order of
			// the remaining ids is kept.
			return virtualMachineDbIds.Select(id => Get(id, includeRemovedHosts)).Where(vm => vm != null).ToList();
		}

		public List<VirtualMachineBase> GetBase(IEnumerable<string> virtualMachineDbIds, bool getProtectData = false, bool getSecondaryIds = false)
		{
			// Ids not found are dropped; each remaining VM is built by GetVirtualMachine.
			return virtualMachineDbIds.Select(id => GetVirtualMachine(id, false, getSecondaryIds)).Where(vm => vm != null).ToList();
		}

		public IEnumerable<VirtualMachine> GetWithReplication(bool includeRemovedHosts = false)
		{
			// Each VM with a replication pool id is fetched again through Get so that all its
			// pools are resolved.
			return configurationDatabase.VirtualMachine.Where(vm => !string.IsNullOrEmpty(vm.ReplicationBackupLocationPoolFk))
				.Select(vm => Get(vm.Id, includeRemovedHosts)).ToList();
		}

		public IEnumerable<VirtualMachine> GetCDPEnabledVMs(bool includeRemovedHosts = false)
		{
			// Builds every VM with its pools and then filters; a null BackupSettings counts as not
			// enabled.
			return Get(includeRemovedHosts).Where(vm => vm.BackupSettings?.CdpEnabled == true).ToList();
		}

		public IEnumerable<VirtualMachine> GetByLicenseKey(string licenseKey)
		{
			// The static string.Equals accepts a null LicenseId without throwing.
			return configurationDatabase.VirtualMachine.Where(vm => string.Equals(vm.LicenseId, licenseKey, StringComparison.InvariantCultureIgnoreCase))
				.Select(vm => VirtualMachineMapper.ToVirtualMachine(vm, null, null, null)).ToList();
		}

		public HostType GetHostType(string virtualMachineDbId)
		{
			var vm = configurationDatabase.VirtualMachine.FirstOrDefault(w => w.Id.Equals(virtualMachineDbId, StringComparison.InvariantCultureIgnoreCase));
			return HostTypeOf(vm);
		}

		public HostType GetHostTypeBySystemId(string virtualMachineSystemId)
		{
			var vm = configurationDatabase.VirtualMachine.FirstOrDefault(w => w.VirtualMachineSystemId.Equals(virtualMachineSystemId, StringComparison.InvariantCultureIgnoreCase));
			return HostTypeOf(vm);
		}

		/// <summary>
		/// Gives HostType.Unknown when the VM is null or its host id, compared exactly, matches no
		/// cached host.
		/// </summary>
		private HostType HostTypeOf(Contracts.Data.ConfigCache.VirtualMachine vm)
		{
			var host = vm == null ? null : configurationDatabase.Host.FirstOrDefault(h => h.Id == vm.HostId);
			return host == null ? HostType.Unknown : host.HostType;
		}

		/// <summary>
		/// For primary, counts exact pool id matches; otherwise, counts VMs whose secondary list
		/// contains the id, with a null list counting as no match.
		/// </summary>
		public int GetVmsByBackupLocationPoolCount(string backupLocationPoolId, bool isPrimary)
		{
			return configurationDatabase.VirtualMachine.Count(vm => isPrimary
				? vm.PrimaryBackupLocationPoolFk == backupLocationPoolId
				: vm.SecondaryBackupLocationPoolFks != null && vm.SecondaryBackupLocationPoolFks.Contains(backupLocationPoolId));
		}

		public IEnumerable<VirtualMachineBase> GetVmDetailsOnlyByBackupLocationPoolId(string backupLocationPoolId, bool isPrimary, bool isConnectedToHost, bool isDefault, bool includeRemovedHosts = false, List<Contracts.Data.Config.VirtualMachineOffsiteLocationPool> vmOffsitePools = null)
		{
			throw new NotSupportedException("The configuration cache does not hold this data.");
		}

		public IEnumerable<VirtualMachineBase> GetSubscribers(string backupScheduleId, bool includeRemovedHosts = false)
		{
			throw new NotSupportedException("The configuration cache does not hold this data.");
		}

		public List<Contracts.Data.Config.SummaryRequirements> GetSummaryRequirements(IEnumerable<string> virtualMachineDbIds)
		{
			throw new NotSupportedException("The configuration cache does not hold this data.");
		}

		public Dictionary<string, (int primaryCbsCount, int replicationCbsCount, int immutableCbsCount)> GetHostsVmMetricsDetails()
		{
			throw new NotSupportedException("The configuration cache does not hold this data.");
		}

		public Dictionary<string, int> GetConfiguratedVmsCount()
		{
			throw new NotSupportedException("The configuration cache does not hold this data.");
		}
}
}
