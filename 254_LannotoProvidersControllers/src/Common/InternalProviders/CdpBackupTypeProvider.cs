using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
	/// <summary>
	/// Interim and first step determination logic for actions
	/// </summary>
	public class CdpBackupTypeProvider : ICdpBackupTypeProvider
	{
		/// <summary>
		/// Holds the cached config read during the current check; every milestone exit returns it,
		/// and ClearWorkingFolder resets it to null first, so a milestone caller gets null unless
		/// the working folder survived.
		/// </summary>
		private WorkingFolderCachedConfig loadedWorkingFolderCachedConfig;

		
		/// <summary>
		/// First and subsequent step determination logic for action checks.
		/// 
		/// If there is a failure at the working folder checks then this should fail back to a
		/// milestone.
		/// </summary>
		public (CdpBackupType Result, WorkingFolderCachedConfig UpdatedConfig) CheckMilestoneInterim(ResetFlag resetFlag, bool firstBackupOrPermissionGranted, CdpBackupTriggerType cdpBackupTriggerType, DateTime currentBackupOperationTime, TimeSpan maxTimeBetweenMilestones, WorkingFolderCachedConfig currentConfig, ILocalFolderCache localFolderCache, IVmReplicationSourceManager replicationSourceManager)
		{
			// Argument checks run outside the try so a null argument throws instead of being
			// turned into a milestone.
			if (currentConfig == null) throw new ArgumentNullException(nameof(currentConfig));
			if (localFolderCache == null) throw new ArgumentNullException(nameof(localFolderCache));
			if (replicationSourceManager == null) throw new ArgumentNullException(nameof(replicationSourceManager));

			//If an exception is thrown at any point, then we will default to a milestone (safe option)
			try
			{
				Tracer.Info("Repairs required check", this);
				// Runs before any working folder read, so a first backup, a granted permission or
				// a missing or set reset flag always yields a milestone and wipes the cache.
				if (CheckIfRepairsRequired(resetFlag, firstBackupOrPermissionGranted))
				{
					Tracer.Info("Repairs required check failed milestone required", this);
					ClearWorkingFolder(localFolderCache);
					return (CdpBackupType.Milestone, loadedWorkingFolderCachedConfig);
				}

				//Check if Scheduled, then milestone type
				Tracer.Info("Scheduled, Manual or CDP Check", this);
				// Stays null while only soft reasons apply; scheduled, manual, elapsed time and
				// replication only mark a milestone here, and the working folder and config checks
				// still run after them.
				CdpBackupType? cdpType = null;
				if (CheckIfScheduledManualOrCDP(cdpBackupTriggerType))
				{
					Tracer.Info("Scheduled, Manual or CDP check: Milestone pending Guid check", this);
					cdpType = CdpBackupType.Milestone;
				}

				//Check if working folder exists or not (if missing or not valid we default to Milestone)
				Tracer.Info("Working folder exists check", this);
				// From this point each failing check deletes the entity folder, so the next run
				// starts with no cached config.
				if (localFolderCache.IsMilestoneRequired())
				{
					Tracer.Info("Is Milestone required check failed, a milestone is required", this);
					ClearWorkingFolder(localFolderCache);
					return (CdpBackupType.Milestone, loadedWorkingFolderCachedConfig);
				}

				Tracer.Info("Cached config details available check", this);
				// A read failure comes back as null rather than an exception, and is treated the
				// same as a missing config.
				loadedWorkingFolderCachedConfig = ReadCachedConfigFromVmFolder(localFolderCache);
				if (loadedWorkingFolderCachedConfig == null)
				{
					Tracer.Info("Working folder cached config not available", this);
					ClearWorkingFolder(localFolderCache);
					return (CdpBackupType.Milestone, loadedWorkingFolderCachedConfig);
				}
				
				//Check if configuration of VM has changed
				Tracer.Info("Configuration changed check", this);
				if (CheckIfConfigurationHasChanged(currentConfig, loadedWorkingFolderCachedConfig))
				{
					Tracer.Info("Configuration changed check failed milestone required", this);
					ClearWorkingFolder(localFolderCache);
					return (CdpBackupType.Milestone, loadedWorkingFolderCachedConfig);
				}
				
				//Check if time since last successful milestone has exceeded the interval
				Tracer.Info("Milestone time check", this);
				// Throws when the two timestamps differ in DateTimeKind; the catch below turns
				// that into a milestone.
				if (CheckIfMilestoneTimeHasElapsed(
					currentBackupOperationTime,
					loadedWorkingFolderCachedConfig.LastSuccessfulMilestoneTimeUtc,
					maxTimeBetweenMilestones))
				{
					Tracer.Info("Milestone time check: Milestone pending Guid check", this);
					cdpType = CdpBackupType.Milestone;
				}

				// Check if replication mechanism requires a milestone
				Tracer.Info("Replication milestone check", this);
				// Runs even when a milestone is already marked, so the replication manager is
				// always asked once the config has loaded.
				if (CheckIfReplicationRequiresMilestone(replicationSourceManager, loadedWorkingFolderCachedConfig.LastSuccessfulBackupVersionTimeUtc))
				{
					Tracer.Info("Milestone replication check: Milestone pending Guid check", this);
					cdpType = CdpBackupType.Milestone;
				}

				// A marked milestone keeps the working folder and returns the loaded config,
				// unlike the exits above that clear it.
				if (cdpType.HasValue)
				{
					return (cdpType.Value, loadedWorkingFolderCachedConfig);
				}

				Tracer.Info("Interim required", this);
				return (CdpBackupType.Interim, loadedWorkingFolderCachedConfig);
			}
			catch (Exception ex)
			{
				// Any failure falls back to a milestone and clears the working folder, so the
				// cache cannot disagree with what the next interim expects.
				Tracer.Warn("First step checks failed: triggering milestone", ex, this);
				ClearWorkingFolder(localFolderCache);
				return (CdpBackupType.Milestone, loadedWorkingFolderCachedConfig);
			}
		}

		private bool CheckIfRepairsRequired(ResetFlag resetFlag, bool firstBackupOrPermissionGranted)
		{
			//First backup or permission granted
			if (firstBackupOrPermissionGranted)
				return true;

			//ResetRequired
			if (resetFlag == null || resetFlag.ResetRequired)
				return true;
			
			return false;
		}

		private bool CheckIfScheduledManualOrCDP(CdpBackupTriggerType cdpBackupTriggerType)
		{
			// Only Scheduled and Manual match; every other trigger type falls through to the later
			// checks.
			return (cdpBackupTriggerType == CdpBackupTriggerType.Scheduled)
					|| (cdpBackupTriggerType == CdpBackupTriggerType.Manual);
		}

		private bool CheckIfConfigurationHasChanged(
			WorkingFolderCachedConfig currentConfig,
			WorkingFolderCachedConfig workingFolderConfig)
		{
			return currentConfig.ConfigChanged(workingFolderConfig);
		}

		private WorkingFolderCachedConfig ReadCachedConfigFromVmFolder(ILocalFolderCache localFolderCache)
		{
			try
			{
				var loadedWorkingFolderCachedConfig =
					localFolderCache.LoadDataFromEntityFolder<WorkingFolderCachedConfig>(
						FileAndFolderNames.WorkingFolderCachedConfig);

				Tracer.Info("CurrentCachedconfigDetails", loadedWorkingFolderCachedConfig, 
					this);

				return loadedWorkingFolderCachedConfig;
			}
			catch (Exception ex)
			{
				Tracer.Warn("Failed to read working folder cached config", ex,
					this);
				return null;
			}
		}

		private bool CheckIfMilestoneTimeHasElapsed(
			DateTime currentBackupTimeStamp,
			DateTime lastSuccessfullMilestoneTimeStamp,
			TimeSpan maxTimeBetweenMilestones)
		{
			if (currentBackupTimeStamp.Kind != lastSuccessfullMilestoneTimeStamp.Kind)
			{
				// Subtracting mixed kinds would compare local and UTC clock values and give an
				// interval off by the zone offset.
				throw new ArgumentException($"DateTimeKind not consistent");
			}

			//Determine time backup from last milestone
			var backupTimeSinceLastMilestone = currentBackupTimeStamp - lastSuccessfullMilestoneTimeStamp;

			//If backupTimeSinceLastMilestone is less than zero, the last milestone lies after
			//the current time. We cannot tell whether this is due to a change of
			//time zone, either way, falling back to a milestone is the safe action
			return (
				(backupTimeSinceLastMilestone >= maxTimeBetweenMilestones)
				|| (backupTimeSinceLastMilestone < TimeSpan.Zero)
			);
		}

		/// <summary>
		/// Asks the replication mechanism whether it requires a milestone.
		/// </summary>
		private bool CheckIfReplicationRequiresMilestone(
			IVmReplicationSourceManager replicationSourceManager,
			DateTime? lastSuccessfulBackupVersion)
		{
			return replicationSourceManager.ReplicationRequiresMilestone(
				lastSuccessfulBackupVersion);
		}

		private void ClearWorkingFolder(ILocalFolderCache localFolderCache)
		{
			// The field is reset so a stale config from a deleted folder is never returned.
			localFolderCache.DeleteEntityFolder();
			loadedWorkingFolderCachedConfig = null;
		}
	}
}
