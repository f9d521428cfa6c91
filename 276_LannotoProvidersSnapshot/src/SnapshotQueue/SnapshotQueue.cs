/*
 * Keeps an in-memory queue of pending volume snapshot requests and a set of VM groups, and decides
 * when each request may run and which queued requests can share one snapshot. Callers register a
 * group with AddGroup, read each host's VMs with GetGroupHostVirtualMachines, and report their CSV
 * state with SetGroupHostVirtualMachinesCsvState. They then enqueue through
 * TakeAppConsistentSnapshot or TakeCrashConsistentSnapshot and poll CanTakeSnapshot until it
 * returns true. After that they call SnapshotReady, which merges and saves the record, and
 * BackupReady. A timer and every enqueue call sweep out requests and groups whose timestamps have
 * aged past the configured limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.Repo;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;


namespace Lannoto.Providers.Snapshot.SnapshotQueue
{
	public class SnapshotQueue : ISnapshotQueue
	{
		/// <summary>
		/// Repository whose unit of work SnapshotReady uses to write the finished snapshot request
		/// record.
		/// </summary>
		private readonly IVssRepo vssRepo;
		private readonly IConfig configProvider;
		private readonly ILogProvider logProvider;
		/// <summary>
		/// Used both as the timer period and as the heartbeat age after which a queued request is
		/// dropped.
		/// </summary>
		private readonly int snapshotStaleMinutes;
		private readonly int groupStaleHours;
		/// <summary>
		/// Converted from seconds in the constructor, so a value of 30 seconds is stored as 30000.
		/// </summary>
		private readonly int appConsistentWaitMillis;
		/// <summary>
		/// Group ID to the VMs registered for it; guarded by locking this dictionary itself.
		/// </summary>
		private readonly Dictionary<string, GroupedVmsItem> groupedVms;
		/// <summary>
		/// Snapshot IDs whose heartbeat must be refreshed before the next stale sweep; guarded by
		/// locking the list itself.
		/// </summary>
		private readonly List<string> pendingSnapshotWhichRequiresTimestampUpdate;
		private IDisposable timer;

		public SnapshotQueue(
			IConfig configProvider,
			IVssRepo vssRepo,
			IOverrideProvider overrideProvider,
			ILogProvider logProvider)
		{
			if (configProvider == null) {
				throw new ArgumentNullException(nameof(configProvider));
			}

			if (logProvider == null) {
				throw new ArgumentNullException(nameof(logProvider));
			}

			this.configProvider = configProvider;
			this.logProvider = logProvider;

			if (vssRepo == null) {
				throw new ArgumentNullException(nameof(vssRepo));
			}

			this.vssRepo = vssRepo;
			this.Queue = new Dictionary<string, SnapshotQueueItem>();
			this.pendingSnapshotWhichRequiresTimestampUpdate = new List<string>();
			this.groupedVms = new Dictionary<string, GroupedVmsItem>();
			// With no override provider the defaults apply, so the stale and wait limits always
			// have a value.
			SnapshotOverride snapshotOverrides =
				overrideProvider?.GetOverrides().SnapshotOverride.GetValue(true) ?? SnapshotOverride.Default;
			this.snapshotStaleMinutes = snapshotOverrides.SnapshotQueueStaleMinutesValue;
			this.Log(MethodBase.GetCurrentMethod().Name, $"Snapshot Stale minutes: {snapshotStaleMinutes}");
			this.groupStaleHours = snapshotOverrides.SnapshotQueueGroupStaleHoursValue;
			this.Log(MethodBase.GetCurrentMethod().Name, $"Group Stale hours: {groupStaleHours}");
			this.appConsistentWaitMillis = snapshotOverrides.SnapshotQueueAppConsistentWaitSecondsValue * 1000;
			this.Log(MethodBase.GetCurrentMethod().Name,
				$"Application-Consistent Wait Seconds: {snapshotOverrides.SnapshotQueueAppConsistentWaitSecondsValue}");
			
			if (timer == null) {
				// The first sweep fires one stale period after construction and then repeats at
				// that period; the tick count is discarded by the CleanStaleItems overload.
				timer = Observable.Timer(TimeSpan.FromMinutes(snapshotStaleMinutes),
					TimeSpan.FromMinutes(snapshotStaleMinutes)).Subscribe(CleanStaleItems);
			}
		}

		/// <summary>
		/// Keyed by the GUID string assigned when an item is enqueued; every read or write of it
		/// happens under lock (Queue).
		/// </summary>
		public Dictionary<string, SnapshotQueueItem> Queue { get; }

		/// <summary>
		/// Only VMs whose host OS falls in the enum range Win2008R2Std to Win2012R2Std are kept,
		/// and if none qualify no group is created. Dictionary.Add throws ArgumentException when
		/// groupId is already registered.
		/// </summary>
		public void AddGroup(string groupId, List<GroupItemIdentifier> groupItemIdentifiers)
		{
			lock (groupedVms)
			{
				var groupedVmDetails = new List<GroupedVmDetail>();
				foreach (GroupItemIdentifier groupItemIdentifier in groupItemIdentifiers)
				{
					if (groupItemIdentifier.HostOperatingSystemType >= HostOperatingSystemType.Win2008R2Std &&
					    groupItemIdentifier.HostOperatingSystemType <= HostOperatingSystemType.Win2012R2Std)
					{
						// IsCsv starts as null, meaning unknown, until
						// SetGroupHostVirtualMachinesCsvState fills it in.
						groupedVmDetails.Add(new GroupedVmDetail
						{
							ClusterHostVmIdentifier = groupItemIdentifier.ClusterHostVmIdentifier,
							IsCsv = null
						});
						Log(MethodBase.GetCurrentMethod().Name,
							$"Adding Cluster ID: {groupItemIdentifier.ClusterHostVmIdentifier.ClusterId}, VM System ID: {groupItemIdentifier.ClusterHostVmIdentifier.VirtualMachineSystemId} to Group ID: {groupId}");
					}
				}

				if (groupedVmDetails.Any())
				{
					var groupVmItem = new GroupedVmsItem
					{
						GroupedVmDetails = groupedVmDetails,
						Timestamp = DateTime.UtcNow
					};
					this.groupedVms.Add(groupId, groupVmItem);
					Log(MethodBase.GetCurrentMethod().Name, $"Added Group ID: {groupId}");
				}
			}
		}

		/// <summary>
		/// Returns only the group's VMs on the given host (matched case-insensitively) whose CSV
		/// state is still unknown, so a caller can work out that state and report it back. An
		/// unknown group yields an empty list.
		/// </summary>
		public List<ClusterHostVmIdentifier> GetGroupHostVirtualMachines(string groupId, string hostId)
		{
			lock (groupedVms)
			{
				var groupClusterHostVmIdentifiers = new List<ClusterHostVmIdentifier>();
				if (groupedVms.TryGetValue(groupId, out GroupedVmsItem groupedVm))
				{
					foreach (var groupedVmDetail in groupedVm.GroupedVmDetails.Where(x => !x.IsCsv.HasValue))
					{
						if (groupedVmDetail.ClusterHostVmIdentifier.HostId.Equals(hostId, StringComparison.OrdinalIgnoreCase))
						{
							groupClusterHostVmIdentifiers.Add(groupedVmDetail.ClusterHostVmIdentifier);
						}
					}
				}

				return groupClusterHostVmIdentifiers;
			}
		}

		/// <summary>
		/// Copies IsCsv onto each stored group VM that has a matching cluster ID and VM system ID
		/// in the supplied list. Entries with no match keep their current state, and supplied
		/// entries that are not in the group are ignored.
		/// </summary>
		public void SetGroupHostVirtualMachinesCsvState(string groupId, List<GroupedVmDetail> groupVmDetails)
		{
			lock (groupedVms)
			{
				if (groupedVms.TryGetValue(groupId, out GroupedVmsItem groupedVm))
				{
					foreach (var groupedVmDetail in groupedVm.GroupedVmDetails)
					{
						GroupedVmDetail statefulGroupedVm = groupVmDetails.FirstOrDefault(x =>
							x.ClusterHostVmIdentifier.ClusterId.Equals(groupedVmDetail.ClusterHostVmIdentifier.ClusterId,
								StringComparison.OrdinalIgnoreCase) &&
							x.ClusterHostVmIdentifier.VirtualMachineSystemId.Equals(
								groupedVmDetail.ClusterHostVmIdentifier.VirtualMachineSystemId,
								StringComparison.OrdinalIgnoreCase));
						if (statefulGroupedVm != null)
						{
							groupedVmDetail.IsCsv = statefulGroupedVm.IsCsv;
							Log(MethodBase.GetCurrentMethod().Name,
								$"Set Group ID: {groupId}, ClusterId: {groupedVmDetail.ClusterHostVmIdentifier.ClusterId}, VmSystemId: {groupedVmDetail.ClusterHostVmIdentifier.VirtualMachineSystemId} IsCsv: {groupedVmDetail.IsCsv}");
						}
					}
				}
			}
		}

		/// <summary>
		/// Stale items are swept before the new one is added, so the sweep cannot remove it.
		/// virtualMachines must not be null, because the logging loop enumerates it before any
		/// check.
		/// </summary>
		public SnapshotQueueItem TakeAppConsistentSnapshot(
			string groupId,
			string jobId,
			string clusterId,
			string hostId,
			HostOperatingSystemType hostOsType,
			List<VirtualMachineBase> virtualMachines,
			List<string> volumes,
			bool isCsv,
			bool cbtEnabled)
		{
			this.CleanStaleItems();
			lock (Queue)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Adding Application-Consistent snapshot to queue with the following details: ");
				Log(MethodBase.GetCurrentMethod().Name, $"Group ID: {groupId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Job ID: {jobId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Cluster ID: {clusterId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Host ID: {hostId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Host OS Type: {hostOsType}");
				Log(MethodBase.GetCurrentMethod().Name, $"Is CSV: {isCsv}");
				Log(MethodBase.GetCurrentMethod().Name, $"CBT Enabled: {cbtEnabled}");
				
				Log(MethodBase.GetCurrentMethod().Name, $"Application-Consistent VM IDs: ");
				foreach (var vm in virtualMachines)
				{
					Log(MethodBase.GetCurrentMethod().Name, $"DB ID: {vm.ID}, System ID: {vm.VirtualMachineSystemId}");
				}

				// May append other group VMs on this host to the same list instance, so the
				// caller's list is changed too and the queue item holds the enlarged list.
				virtualMachines = this.PopulateVmsInGroup(groupId, clusterId, hostId, virtualMachines, isCsv);

				var snapshotQueueItem = new SnapshotQueueItem
				{
					SnapshotId = Guid.NewGuid().ToString(),
					JobId = jobId,
					ClusterId = clusterId,
					HostId = hostId,
					HostOsType = hostOsType,
					VirtualMachines = virtualMachines,
					Volumes = volumes,
					SnapshotTimestampHeartbeat = DateTime.UtcNow,
					AppConsistent = true,
					IsCsv = isCsv,
					CbtEnabled = cbtEnabled
				};

				// The key is a new GUID, so Add never hits an existing key here.
				this.Queue.Add(snapshotQueueItem.SnapshotId, snapshotQueueItem);
				Log(MethodBase.GetCurrentMethod().Name, $"Added Snapshot ID {snapshotQueueItem.SnapshotId} to Queue");

				return snapshotQueueItem;
			}
		}

		/// <summary>
		/// Same as the application-consistent path except that no group VMs are added and
		/// AppConsistent is false. virtualMachines may be null, but volumes must not be, because it
		/// is enumerated for logging.
		/// </summary>
		public SnapshotQueueItem TakeCrashConsistentSnapshot(
			string groupId,
			string jobId,
			string clusterId,
			string hostId,
			HostOperatingSystemType hostOsType,
			List<VirtualMachineBase> virtualMachines,
			List<string> volumes,
			bool isCsv,
			bool cbtEnabled)
		{
			this.CleanStaleItems();
			lock (Queue)
			{
				Log(MethodBase.GetCurrentMethod().Name, "Adding Crash-Consistent snapshot to queue with the following details: ");
				Log(MethodBase.GetCurrentMethod().Name, $"Group ID: {groupId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Job ID: {jobId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Cluster ID: {clusterId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Host ID: {hostId}");
				Log(MethodBase.GetCurrentMethod().Name, $"Host OS Type: {hostOsType}");
				Log(MethodBase.GetCurrentMethod().Name, $"Is CSV: {isCsv}");
				Log(MethodBase.GetCurrentMethod().Name, $"CBT Enabled: {cbtEnabled}");
				
				if (virtualMachines != null)
				{
					Log(MethodBase.GetCurrentMethod().Name, $"Crash Consistent VM IDs: ");
					foreach (var vm in virtualMachines)
					{
						Log(MethodBase.GetCurrentMethod().Name, $"DB ID: {vm.ID}, System ID: {vm.VirtualMachineSystemId}");
					}
				}

				Log(MethodBase.GetCurrentMethod().Name, $"Crash Consistent Volumes: ");
				foreach (var vol in volumes)
				{
					Log(MethodBase.GetCurrentMethod().Name, $"{vol}");
				}

				var snapshotQueueItem = new SnapshotQueueItem
				{
					SnapshotId = Guid.NewGuid().ToString(),
					JobId = jobId,
					ClusterId = clusterId,
					HostId = hostId,
					HostOsType = hostOsType,
					VirtualMachines = virtualMachines,
					Volumes = volumes,
					SnapshotTimestampHeartbeat = DateTime.UtcNow,
					AppConsistent = false,
					IsCsv = isCsv,
					CbtEnabled = cbtEnabled
				};

				this.Queue.Add(snapshotQueueItem.SnapshotId, snapshotQueueItem);
				Log(MethodBase.GetCurrentMethod().Name, $"Added Snapshot ID {snapshotQueueItem.SnapshotId} to Queue");

				return snapshotQueueItem;
			}
		}

		/// <summary>
		/// Returns true when this item is already active or can be made active. Single throws
		/// InvalidOperationException if the item is no longer queued, for example after a stale
		/// sweep has removed it.
		/// </summary>
		public bool CanTakeSnapshot(
			SnapshotQueueItem snapshotQueueItem,
			out SnapshotQueueItem updatedSnapshotQueueItem)
		{
			lock (Queue)
			{
				updatedSnapshotQueueItem = Queue.Single(x =>
					x.Key.Equals(snapshotQueueItem.SnapshotId, StringComparison.OrdinalIgnoreCase)).Value;
				// Polling counts as a heartbeat, which keeps a waiting item from being swept as
				// stale.
				this.UpdateSnapshotTimestamp(updatedSnapshotQueueItem.SnapshotId);

				// An item can already be active because MergeSnapshots marked it active when
				// another request's snapshot covered it.
				if (updatedSnapshotQueueItem.Active)
				{
					Log(MethodBase.GetCurrentMethod().Name,
						$"Snapshot ID {snapshotQueueItem.SnapshotId} for OS {snapshotQueueItem.HostOsType} has been already taken due to a merge");
					return true;
				}

				// At most one active item per cluster and host OS type. The item being checked is
				// not active yet at this point, so it cannot block itself. If a Win2012 item on
				// cluster A is active, a second Win2012 item on A waits, while a Win2008R2 item on
				// A may proceed.
				bool result = !Queue.Any(x =>
					x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase) && 
					x.Value.HostOsType == snapshotQueueItem.HostOsType && x.Value.Active);
				if (result)
				{
					Log(MethodBase.GetCurrentMethod().Name,
						$"Snapshot ID {snapshotQueueItem.SnapshotId} for OS {snapshotQueueItem.HostOsType} can be taken. Setting to active");
					updatedSnapshotQueueItem.Active = true;
				}

				return result;
			}
		}

		public void UpdateSnapshotTimestamp(string snapshotId)
		{
			lock (Queue)
			{
				// Unlike CanTakeSnapshot, a missing ID is only logged and does not throw.
				SnapshotQueueItem snapshotQueueItem = Queue.SingleOrDefault(x => x.Key.Equals(snapshotId, StringComparison.OrdinalIgnoreCase)).Value;
				if (snapshotQueueItem != null)
				{
					snapshotQueueItem.SnapshotTimestampHeartbeat = DateTime.UtcNow;
					Log(MethodBase.GetCurrentMethod().Name, $"Updated snapshot ID {snapshotId} timestamp");
				}
				else
				{
					Log(MethodBase.GetCurrentMethod().Name, $"Updated snapshot ID {snapshotId} has been removed from the queue");
				}
			}
		}

		/// <summary>
		/// Refreshes heartbeats for the IDs in the pending list, then clears them from the list.
		/// Queue is locked before the list, the same order used wherever both are held.
		/// </summary>
		private void UpdatePendingTimestamps()
		{
			List<string> success = new List<string>();
			lock (Queue)
			{
				lock (pendingSnapshotWhichRequiresTimestampUpdate)
				{
					foreach (string snapshotId in pendingSnapshotWhichRequiresTimestampUpdate)
					{
						try
						{
							// The ID is recorded before the update is attempted, so it leaves the
							// pending list even when the update throws and is not retried on every
							// sweep.
							success.Add(snapshotId);
							if (Queue.TryGetValue(snapshotId, out SnapshotQueueItem snapshotQueueItem))
							{
								snapshotQueueItem.SnapshotTimestampHeartbeat = DateTime.UtcNow;
								Log(MethodBase.GetCurrentMethod().Name, $"Updated snapshot ID {snapshotId} timestamp");
							}
							else
							{
								Log(MethodBase.GetCurrentMethod().Name, $"Snapshot ID {snapshotId} not longer in queue. Nothing to update");
							}
						}
						catch (Exception e)
						{
							Log(MethodBase.GetCurrentMethod().Name, $"Could not update snapshot ID {snapshotId} timestamp", e);
						}
					}

					// Removal happens in a second pass because a List cannot be changed while it
					// is being enumerated.
					foreach (string snapshotId in success)
					{
						try
						{
							if (pendingSnapshotWhichRequiresTimestampUpdate.Remove(snapshotId))
							{
								Log(MethodBase.GetCurrentMethod().Name, $"Removed Snapshot ID {snapshotId} from pending update list");
							}
						}
						catch (Exception e)
						{
                            Log(MethodBase.GetCurrentMethod().Name, $"Could not remove snapshot ID {snapshotId} from pending update list", e);
                        }
					}
				}
			}
		}

		/// <summary>
		/// Runs after the snapshot exists. It releases Win2012/R2 items, marks every compatible
		/// queued request as served by this snapshot, and writes a single record that lists all of
		/// their job IDs.
		/// </summary>
		public void SnapshotReady(
			SnapshotQueueItem snapshotQueueItem,
			string snapshotDetails,
			string snapshotSetId,
			List<VolumeDetail> volumeDetails,
			bool saveToRepo)
		{
			lock (Queue)
			{
				// Remove complete Win2012 snapshots from the queue
				if (snapshotQueueItem.HostOsType == HostOperatingSystemType.Win2012Std || snapshotQueueItem.HostOsType == HostOperatingSystemType.Win2012R2Std)
				{
					Log(MethodBase.GetCurrentMethod().Name, Queue.Remove(snapshotQueueItem.SnapshotId) ? $"Win 2012/R2 Snapshot ID {snapshotQueueItem.SnapshotId} removed" : $"Win 2012/R2 Snapshot ID {snapshotQueueItem.SnapshotId} not removed");
				}

				// When saveToRepo is false, nothing is merged or saved; only the Win2012/R2
				// removal above takes place.
				if (saveToRepo)
				{
					List<string> jobIds = new List<string> {snapshotQueueItem.JobId};
					Log(MethodBase.GetCurrentMethod().Name, $"Added Original Job ID: {snapshotQueueItem.JobId}");
					// Merged items stay in the queue, now active, so their own callers see
					// CanTakeSnapshot return true and can then report readiness themselves.
					List<KeyValuePair<string, SnapshotQueueItem>> mergedSnapshots = MergeSnapshots(snapshotQueueItem, snapshotDetails, volumeDetails);
					foreach (KeyValuePair<string, SnapshotQueueItem> mergedSnapshot in mergedSnapshots)
					{
						jobIds.Add(mergedSnapshot.Value.JobId);
						Log(MethodBase.GetCurrentMethod().Name, $"Added Job ID: {mergedSnapshot.Value.JobId} for Merged Snapshot ID: {snapshotQueueItem.SnapshotId}, Original Snapshot ID: {snapshotQueueItem.MergedSnapshotId}");
					}
					
					Log(MethodBase.GetCurrentMethod().Name, $"Saving snapshot record ID: {snapshotQueueItem.SnapshotId}");
					using (IVssRepoUow uow = this.vssRepo.GetVssUow(false))
					{
						var snapshotRequest = new SnapshotRequest
						{
							SnapshotRequestId = snapshotQueueItem.SnapshotId,
							SnapshotSetId = snapshotSetId,
							SnapshotDetails = snapshotDetails,
							Volumes = volumeDetails.Select(vol => vol.VolumeIdentifier).ToList(),
							VolumeDetails = volumeDetails,
							HostOperatingSystemType = snapshotQueueItem.HostOsType,
							VirtualMachineSystemIds = snapshotQueueItem.VirtualMachines?.Select(vm => vm.VirtualMachineSystemId).ToList() ?? new List<string>(),
							VirtualMachineDetails = snapshotQueueItem.VirtualMachines ?? new List<VirtualMachineBase>(),
							AppConsistent = snapshotQueueItem.AppConsistent,
							ClusterId = snapshotQueueItem.ClusterId,
							HostId = snapshotQueueItem.HostId,
							LastHeartBeatTimestamp = DateTime.UtcNow,
							UsingCbt = snapshotQueueItem.CbtEnabled,
							RequestTimestamp = snapshotQueueItem.SnapshotTimestamp,
							JobIds = jobIds
						};
						// Written through Update with this snapshot ID as the request ID, followed
						// by SaveChanges on the same unit of work.
						uow.SnapshotRequests.Update(snapshotRequest);
						uow.SaveChanges();
						Log(MethodBase.GetCurrentMethod().Name, $"Saved snapshot record ID: {snapshotQueueItem.SnapshotId}");
					}
				}
			}
		}

		/// <summary>
		/// Win2008R2 items leave the queue here, after backup, rather than in SnapshotReady. Items
		/// of any other OS type are left in place. The VM is dropped from its group whatever its
		/// OS. Queue is locked before groupedVms, the same order the enqueue path uses.
		/// </summary>
		public void BackupReady(
			string groupId,
			string snapshotId,
			ClusterVmIdentifier clusterVmIdentifier,
			HostOperatingSystemType hostOsType)
		{
			lock (Queue)
			{
				lock (groupedVms)
				{
					// Remove Win2008R2 snapshots from the queue. This takes into consideration the first iteration when the Win2008R2 VM does not have CBT enabled
					if (!string.IsNullOrEmpty(snapshotId) && hostOsType == HostOperatingSystemType.Win2008R2Std)
					{
						Log(MethodBase.GetCurrentMethod().Name, Queue.Remove(snapshotId) ? $"Win 2008R2 Snapshot ID {snapshotId} removed" : $"Win 2008R2 Snapshot ID {snapshotId} not removed");
					}

					this.RemoveVmFromGroupedVms(groupId, clusterVmIdentifier);
				}
			}
		}

		/// <summary>
		/// Selects queued requests that the incoming snapshot can stand in for, using one of three
		/// rule sets: Win2008R2 first, then application-consistent, then everything else. It marks
		/// each selected request active and copies the snapshot details, volume details and
		/// timestamp onto it. In every rule set the incoming item's own key, items of a different
		/// host OS type, and items that are already active are excluded.
		/// </summary>
		private List<KeyValuePair<string, SnapshotQueueItem>> MergeSnapshots(
			SnapshotQueueItem snapshotQueueItem,
			string snapshotDetails,
			List<VolumeDetail> volumeDetails)
		{
			lock (Queue)
			{
				List<KeyValuePair<string, SnapshotQueueItem>> snapshotsToMerge = new List<KeyValuePair<string, SnapshotQueueItem>>();

				#region Merge Win2008R2 snapshots of the same host

				if (snapshotQueueItem.HostOsType == HostOperatingSystemType.Win2008R2Std)
				{
					// Win2008R2 merges need the same cluster, the same host and the same
					// consistency. The existing item's volumes and VM IDs must all be contained in
					// the incoming item's. For example, an existing item with volume C and VM 1
					// merges into an incoming item with volumes C and D and VMs 1 and 2, but not
					// the reverse.
					snapshotsToMerge = Queue.Where(x =>
						// skip the one with this pendingGroupId + hostId combination
						!x.Key.Equals(snapshotQueueItem.SnapshotId, StringComparison.OrdinalIgnoreCase) &&

						// Snapshot matches cluster ID
						x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase) &&

						// Snapshot matches host ID
						x.Value.HostId.Equals(snapshotQueueItem.HostId, StringComparison.OrdinalIgnoreCase) &&

						// Snapshot is for exact OS
						x.Value.HostOsType == snapshotQueueItem.HostOsType &&

						// case for existing snapshot has the volumes of the incoming snapshot
						x.Value.Volumes.All(vol => snapshotQueueItem.Volumes.Contains(vol)) &&

						// existing snapshot VMs contain incoming snapshot VMs
						x.Value.VirtualMachines.Select(id1 => id1.ID).All(vm =>
							snapshotQueueItem.VirtualMachines.Select(id1 => id1.ID).Contains(vm)) &&

						// app consistent
						x.Value.AppConsistent == snapshotQueueItem.AppConsistent &&

						// CBT must match or incoming snapshot is not using CBT
						((x.Value.CbtEnabled && snapshotQueueItem.CbtEnabled) || !x.Value.CbtEnabled) &&
						
						// not already been active
						!x.Value.Active).ToList();
				}

				#endregion

				#region Merge same pending app consistent

				else if (snapshotQueueItem.AppConsistent)
				{
					// For an incoming application-consistent item there are three cases: CSV to
					// CSV crash-consistent on the same cluster, on any host; non-CSV to non-CSV on
					// the same cluster and host; and CSV to CSV application-consistent on the same
					// cluster and host. Existing application-consistent items need their VM IDs
					// contained in the incoming item's, while existing crash-consistent items need
					// their volumes contained instead.
					snapshotsToMerge = Queue.Where(x =>
						// skip the one with this pendingGroupId + hostId combination
						!x.Key.Equals(snapshotQueueItem.SnapshotId, StringComparison.OrdinalIgnoreCase) && 
						((x.Value.IsCsv && snapshotQueueItem.IsCsv && !x.Value.AppConsistent &&
						 x.Value
							 .ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase)) ||
						 (!x.Value.IsCsv && !snapshotQueueItem.IsCsv &&
						  x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase) &&
						  x.Value.HostId.Equals(snapshotQueueItem.HostId, StringComparison.OrdinalIgnoreCase)) ||
						 (x.Value.IsCsv && snapshotQueueItem.IsCsv && x.Value.AppConsistent &&
						  x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase) &&
						  x.Value.HostId.Equals(snapshotQueueItem.HostId, StringComparison.OrdinalIgnoreCase))) &&
						// Snapshot is for exact OS
						x.Value.HostOsType == snapshotQueueItem.HostOsType && 

						// app consistent existing snapshot VMs contained in incoming snapshot VMs
						((x.Value.AppConsistent && x.Value.VirtualMachines.Select(id1 => id1.ID).All(vm =>
							snapshotQueueItem.VirtualMachines.Select(id1 => id1.ID).Contains(vm))) || !x.Value.AppConsistent) &&

						// crash consistent existing snapshot volumes contained in incoming snapshot volumes
						((!x.Value.AppConsistent && x.Value.Volumes.All(vol => snapshotQueueItem.Volumes.Contains(vol))) || x.Value.AppConsistent) &&

						// CBT must match or incoming snapshot is not using CBT
						((x.Value.CbtEnabled && snapshotQueueItem.CbtEnabled) || !x.Value.CbtEnabled) &&
						
						// not already been active
						!x.Value.Active).ToList();
				}

				#endregion

				#region Crash consistent, app consistent & Win2012 with its own host CBT

				else
				{
					// Because && binds tighter than ||, the host test applies only to the non-CSV
					// branch, so CSV items merge across all hosts of a cluster. Only existing
					// crash-consistent items are taken, and their volumes must all be in the
					// incoming item's volumes.
					snapshotsToMerge = Queue.Where(x =>
						// Snapshot is not the one which is pending already
						!x.Key.Equals(snapshotQueueItem.SnapshotId, StringComparison.OrdinalIgnoreCase) &&

						// Snapshot is not using CSV volumes or VM is not part of cluster, or incoming VM is not part of cluster. Allow merge on per-host cluster basis
						(!x.Value.IsCsv && !snapshotQueueItem.IsCsv && x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase
							) && x.Value.HostId.Equals(snapshotQueueItem.HostId, StringComparison.OrdinalIgnoreCase) ||
						(x.Value.IsCsv && snapshotQueueItem.IsCsv && x.Value.ClusterId.Equals(snapshotQueueItem.ClusterId, StringComparison.OrdinalIgnoreCase))) &&

						// Snapshot is for exact OS
						x.Value.HostOsType == snapshotQueueItem.HostOsType &&

						// existing snapshot volumes contained in incoming snapshot volumes
						x.Value.Volumes.All(vol => snapshotQueueItem.Volumes.Contains(vol)) && 
						
						// Allow merge for non-AC existing snapshots only
						(!x.Value.AppConsistent) &&

						// CBT must match or incoming snapshot is not using CBT
						((x.Value.CbtEnabled && snapshotQueueItem.CbtEnabled) || !x.Value.CbtEnabled) &&

						// not yet active
						!x.Value.Active).ToList();
				}

				#endregion

				// Merge all snapshots which meet merge criteria
				foreach (KeyValuePair<string, SnapshotQueueItem> snapshotToMerge in snapshotsToMerge)
				{
					// If the incoming item was itself merged into another snapshot, its merged
					// items point to that same root ID instead of a chain.
					if (!string.IsNullOrEmpty(snapshotQueueItem.MergedSnapshotId))
					{
						snapshotToMerge.Value.MergedSnapshotId = snapshotQueueItem.MergedSnapshotId;
						Log(MethodBase.GetCurrentMethod().Name, $"Snapshot ID {snapshotToMerge.Key} has been merged with an already existing merged Snapshot ID {snapshotQueueItem.MergedSnapshotId}");
					}
					else
					{
						snapshotToMerge.Value.MergedSnapshotId = snapshotQueueItem.SnapshotId;
						Log(MethodBase.GetCurrentMethod().Name, $"Snapshot ID {snapshotToMerge.Key} has been merged with Snapshot ID {snapshotQueueItem.SnapshotId}");
					}
					snapshotToMerge.Value.Active = true;
					snapshotToMerge.Value.SnapshotDetails = snapshotDetails;
					snapshotToMerge.Value.VolumeDetails = volumeDetails;
					snapshotToMerge.Value.SnapshotTimestamp = snapshotQueueItem.SnapshotTimestamp;
					Log(MethodBase.GetCurrentMethod().Name, $"Snapshot ID {snapshotToMerge.Key} has been successfully merged with Snapshot ID {snapshotQueueItem.SnapshotId}");
				}

				return snapshotsToMerge;
			}
		}

		/// <summary>
		/// Extends the given VM list with group VMs that run on the same host and cluster, whose
		/// CSV state is known and equal to isCsv, and that are not already present by ID. VMs set
		/// to skip VSS are left out. With no group, or an unknown group ID, the list is returned
		/// unchanged; a null list also gets no additions.
		/// </summary>
		private List<VirtualMachineBase> PopulateVmsInGroup(
			string groupId,
			string clusterId,
			string hostId,
			List<VirtualMachineBase> virtualMachines,
			bool isCsv)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			
			lock (groupedVms)
            {
	            var result = virtualMachines;
                if (!string.IsNullOrEmpty(groupId) && groupedVms.TryGetValue(groupId, out GroupedVmsItem groupedVm))
                {
	                Log(methodName, $"Group ID: {groupId} exists. Processing grouping");
	                
	                // Each application-consistent request for the group pushes back the group's
	                // stale deadline.
	                groupedVm.Timestamp = DateTime.UtcNow;
                    using (IConfigUow configUow = this.configProvider.GetConfigUow(true))
                    {
                        foreach (GroupedVmDetail groupedVmDetail in groupedVm.GroupedVmDetails)
                        {
                            // Details are loaded for every VM in the group, including VMs on other
                            // hosts, before the host and cluster test below is applied.
                            var vm = 
	                            configUow.VirtualMachines.GetVmDetailsOnlyByClusterVmIdentifier(new ClusterVmIdentifier
	                            {
		                            ClusterId = groupedVmDetail.ClusterHostVmIdentifier.ClusterId,
		                            VirtualMachineSystemId = groupedVmDetail
			                            .ClusterHostVmIdentifier.VirtualMachineSystemId
	                            });
                            
                            if (groupedVmDetail.ClusterHostVmIdentifier.HostId.Equals(hostId, StringComparison.OrdinalIgnoreCase) && 
                                groupedVmDetail.ClusterHostVmIdentifier.ClusterId.Equals(clusterId, StringComparison.OrdinalIgnoreCase))
                            {
                                if (groupedVmDetail.IsCsv.HasValue && groupedVmDetail.IsCsv == isCsv && virtualMachines != null && 
                                    !virtualMachines.Any(x => x.ID.Equals(vm.ID, StringComparison.OrdinalIgnoreCase)))
                                {
	                                if (!vm.BackupSettings.SkipVss)
	                                {
		                                result.Add(vm);
		                                Log(methodName, $"Added VM DB ID {vm.ID} with System ID {vm.VirtualMachineSystemId} to Group ID {groupId}");
	                                }
	                                else
	                                {
		                                Log(methodName, $"VM DB ID {vm.ID} with System ID {vm.VirtualMachineSystemId} not added to Group ID {groupId} because it is not Application-Consistent");
	                                }
                                }
                            }
                        }
                    }
                }

                return result;
            }
		}

		/// <summary>
		/// Removes one VM from the group and deletes the group once it is empty. Any failure is
		/// only logged, because the hourly stale sweep will remove the group later anyway.
		/// </summary>
		private void RemoveVmFromGroupedVms(string groupId, ClusterVmIdentifier clusterVmIdentifier)
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			
			try
			{
				lock (groupedVms)
				{
					if (!string.IsNullOrEmpty(groupId) && groupedVms.TryGetValue(groupId, out GroupedVmsItem groupedVm))
					{
						GroupedVmDetail groupedVmDetail = groupedVm.GroupedVmDetails.FirstOrDefault(x =>
							x.ClusterHostVmIdentifier.ClusterId.Equals(clusterVmIdentifier.ClusterId,
								StringComparison.OrdinalIgnoreCase) &&
							x.ClusterHostVmIdentifier.VirtualMachineSystemId.Equals(
								clusterVmIdentifier.VirtualMachineSystemId,
								StringComparison.OrdinalIgnoreCase));

						if (groupedVmDetail != null && groupedVm.GroupedVmDetails.Remove(groupedVmDetail))
						{
							Log(methodName, $"Removed Cluster ID: {groupedVmDetail.ClusterHostVmIdentifier.ClusterId}, Vm System ID: {groupedVmDetail.ClusterHostVmIdentifier.VirtualMachineSystemId} from Group ID: {groupId}");
						}
						
						// Remove empty groups
						if (!groupedVm.GroupedVmDetails.Any() && groupedVms.Remove(groupId))
						{
							Log(methodName, $"Removed Ready Group ID {groupId}");
						}
					}
				}
			}
			catch (Exception e)
			{
				Log(methodName, $"Could not remove Cluster ID: {clusterVmIdentifier.ClusterId}, VM System ID: {clusterVmIdentifier.VirtualMachineSystemId} from " +
								   $"Group ID: {groupId}. This will eventually be removed after timeout passes.", e);
			}
		}

		private void CleanStaleItems(long tick)
		{
			CleanStaleItems();
		}

		/// <summary>
		/// Runs from the timer and at the start of both enqueue methods. Pending heartbeats are
		/// refreshed first so those items survive this sweep. For example, with a 10-minute limit,
		/// an item last seen 11 minutes ago is removed, while one seen 9 minutes ago stays.
		/// </summary>
		private void CleanStaleItems()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;

			// Ensure pending snapshot timestamps are updated as we are cleaning out the ones that stalled
			UpdatePendingTimestamps();
			
			// Remove stale snapshots
			lock (Queue)
			{
				try
				{
					// ToList copies the matches first, because removing from the dictionary while
					// it is being enumerated would throw.
					foreach (KeyValuePair<string, SnapshotQueueItem> queueItem in Queue.Where(kv =>
						DateTime.UtcNow.Subtract(kv.Value.SnapshotTimestampHeartbeat).TotalMinutes >
						this.snapshotStaleMinutes).ToList())
					{
						if (Queue.Remove(queueItem.Key))
						{
							Log(methodName, $"Removed Stale Snapshot ID {queueItem.Key}");
						}
					}
				}
				catch (Exception e)
				{
					Log(methodName, "Failed to clean stale snapshots", e);
				}
			}

			// Remove stale groups
			lock (groupedVms)
			{
				try
				{
					foreach (KeyValuePair<string, GroupedVmsItem> readyVm in groupedVms.Where(kv =>
						DateTime.UtcNow.Subtract(kv.Value.Timestamp).TotalHours >
						this.groupStaleHours).ToList())
					{
						if (groupedVms.Remove(readyVm.Key))
						{
							Log(methodName, $"Removed Stale Group ID {readyVm.Key}");
						}
					}
				}
				catch (Exception e)
				{
					Log(methodName, "Failed to clean stale groups", e);
				}
			}
		}

		/// <summary>
		/// Every message goes out at trace level; the exception, when present, goes to the overload
		/// that accepts it.
		/// </summary>
		private void Log(string methodName, string message, Exception ex = null)
		{
			if (ex == null)
			{
				this.logProvider.Trace(methodName, message);
			}
			else
			{
				this.logProvider.Trace(methodName, message, ex);
			}
		}
	}
}
