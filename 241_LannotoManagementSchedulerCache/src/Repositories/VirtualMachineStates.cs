/*
 * Keeps scheduler state for virtual machines in the state database's list, one entry per pair of
 * cluster VM identifier and job type. Both write paths look up an existing entry by that pair and
 * either add the incoming state or copy its fields onto the stored one. SyncState treats its input
 * as the full set and drops stored entries that are absent from it. Upsert only adds or merges and
 * removes nothing. Get() hands back the database's own list, so changes made through it act on the
 * stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Scheduler.Repositories;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Management.Scheduler.Cache.Repositories
{
	public class VirtualMachineStates : IVirtualMachineStates
	{
		private readonly IStateDatabase stateDatabase;

		public VirtualMachineStates(IStateDatabase stateDatabase)
		{
			if (stateDatabase == null) { throw new ArgumentNullException("stateDatabase"); }
			this.stateDatabase = stateDatabase;
		}

		public void SyncState(List<VirtualMachineState> vmStates)
		{
			// The snapshot is taken before any adds, so states added in the loop are not in it and
			// are not deleted at the end.
			List<VirtualMachineState> oldStates = this.stateDatabase.VirtualMachineStates.ToList();
			foreach (VirtualMachineState vmState in vmStates)
			{
				VirtualMachineState dbCopy = this.Get(vmState.ClusterVmIdentifier, vmState.JobType);
				if (dbCopy == null)
				{
					this.stateDatabase.VirtualMachineStates.Add(vmState);
				}
				else
				{
					// CDP is kept on only when the frequency is at least one minute, e.g.
					// CdpEnabled true with a 30-second frequency is stored as false.
					dbCopy.CdpEnabled = vmState.CdpEnabled && vmState.Frequency >= TimeSpan.FromMinutes(1d);
					dbCopy.BlackoutWindow = vmState.BlackoutWindow;
					dbCopy.Enabled = vmState.Enabled;
					dbCopy.Frequency = vmState.Frequency;
					// An incoming NextRun replaces the stored one only if none is stored or the
					// stored one is still in the future, so a stored time that is already due is
					// kept.
					if ((dbCopy.NextRun.HasValue && dbCopy.NextRun.Value > DateTime.Now) || !dbCopy.NextRun.HasValue)
					{
						dbCopy.NextRun = vmState.NextRun;
					}
					dbCopy.SleepUntil = vmState.SleepUntil;
					dbCopy.SelectedScheduleId = vmState.SelectedScheduleId;
					// Missing times and null or empty ids in the input leave the stored
					// last-success values as they are.
					if (vmState.LastSuccessfulVersionTimeUtc.HasValue) { dbCopy.LastSuccessfulVersionTimeUtc = vmState.LastSuccessfulVersionTimeUtc; }
					if (vmState.LastSuccessfulOperationTime.HasValue) { dbCopy.LastSuccessfulOperationTime = vmState.LastSuccessfulOperationTime; }
					if (!string.IsNullOrEmpty(vmState.LastSuccessfulBackupLocationId))
					{
						dbCopy.LastSuccessfulBackupLocationId = vmState.LastSuccessfulBackupLocationId;
					}
					if (!string.IsNullOrEmpty(vmState.LastSuccessfulRealmId))
					{
						dbCopy.LastSuccessfulRealmId = vmState.LastSuccessfulRealmId;
					}
					// A matched entry leaves the snapshot so the cleanup loop below keeps it.
					oldStates.Remove(dbCopy);
				}
			}
			// What remains had no counterpart in the input list and is removed from the database.
			foreach (var i in oldStates)
			{
				this.stateDatabase.VirtualMachineStates.Remove(i);
			}
		}

		public List<VirtualMachineState> Get()
		{
			return this.stateDatabase.VirtualMachineStates;
		}

		public VirtualMachineState Get(ClusterVmIdentifier clusterVmIdentifier, JobType jobType)
		{
			// Returns null when nothing matches; SingleOrDefault throws if two entries share the
			// same pair.
			return this.stateDatabase.VirtualMachineStates.SingleOrDefault(x => x.ClusterVmIdentifier.Equals(clusterVmIdentifier) && x.JobType.Equals(jobType));
		}

		/// <summary>
		/// Unlike SyncState, this copies CurrentStatus, always overwrites NextRun and leaves
		/// CdpEnabled untouched.
		/// </summary>
		public void Upsert(VirtualMachineState vmState)
		{
			VirtualMachineState dbState = this.Get(vmState.ClusterVmIdentifier, vmState.JobType);
			if (dbState == null)
			{
				this.stateDatabase.VirtualMachineStates.Add(vmState);
			}
			else
			{
				dbState.BlackoutWindow = vmState.BlackoutWindow;
				dbState.CurrentStatus = vmState.CurrentStatus;
				dbState.Enabled = vmState.Enabled;
				dbState.Frequency = vmState.Frequency;
				// LastRun is copied only when set, so a state without it keeps the stored value.
				if (vmState.LastRun.HasValue)
				{
					dbState.LastRun = vmState.LastRun;
				}
				dbState.NextRun = vmState.NextRun;
				dbState.SleepUntil = vmState.SleepUntil;
				if (vmState.LastSuccessfulVersionTimeUtc.HasValue) { dbState.LastSuccessfulVersionTimeUtc = vmState.LastSuccessfulVersionTimeUtc; }
				if (vmState.LastSuccessfulOperationTime.HasValue) { dbState.LastSuccessfulOperationTime = vmState.LastSuccessfulOperationTime; }
				if (!string.IsNullOrEmpty(vmState.LastSuccessfulBackupLocationId))
				{
					dbState.LastSuccessfulBackupLocationId = vmState.LastSuccessfulBackupLocationId;
				}
				if (!string.IsNullOrEmpty(vmState.LastSuccessfulRealmId))
				{
					dbState.LastSuccessfulRealmId = vmState.LastSuccessfulRealmId;
				}
				dbState.SelectedScheduleId = vmState.SelectedScheduleId;
			}
		}

		public void Upsert(List<VirtualMachineState> vmStates)
		{
			foreach (VirtualMachineState vmState in vmStates)
			{
				this.Upsert(vmState);
			}
		}

		/// <summary>
		/// List.Remove deletes the first equal entry and does nothing when none is found.
		/// </summary>
		public void Delete(VirtualMachineState vmState)
		{
			this.stateDatabase.VirtualMachineStates.Remove(vmState);
		}

		public void Delete(List<VirtualMachineState> vmStates)
		{
			foreach (VirtualMachineState vmState in vmStates)
			{
				this.stateDatabase.VirtualMachineStates.Remove(vmState);
			}
		}
	}
}
