/*
 * Chooses a migration implementation from the starter value and runs its steps in a fixed order,
 * reporting progress through an optional BackgroundWorker. A non-null DoWorkEventArgs marks a run
 * that waits for host configuration and stops services before the data steps. That run restarts
 * the services afterwards and returns the failed container creations as its result. Progress is a
 * running total kept in the instance and capped at 100.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ProfileMigration.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Lannoto.Providers.ProfileMigration.Helpers
{
	public class MigrationHelper
	{
		public MigrationBase migrationInstance;
		private int progress;
		/// <summary>
		/// 100 / 13 in integer division gives a step of 7, so ten ordinary steps reach 70 and the
		/// final steps jump to 100.
		/// </summary>
		private readonly int progressSteps = 13;
		private readonly int percentProgressStep;

		public MigrationHelper(IProfileFolderProvider profileFolderProvider, ProfileMigratorStarter profileMigratorStarter)
		{
			percentProgressStep = 100 / progressSteps;
			// Only the VMB and OBS starters are supported, and any other value throws
			// NotSupportedException.
			switch (profileMigratorStarter)
			{
				case ProfileMigratorStarter.VMB:
					Tracer.Trace("Migration starter: VMB", this, ".ctor");
					migrationInstance = new VMBMigration(profileFolderProvider, profileMigratorStarter);
					break;

				case ProfileMigratorStarter.OBS:
					Tracer.Trace("Migration starter: OBS", this, ".ctor");
					migrationInstance = new OBSMigration(profileFolderProvider, profileMigratorStarter);
					break;

				default:
					throw new NotSupportedException();
			}
		}

		public void StartProfileMigration(BackgroundWorker worker, DoWorkEventArgs e, List<VirtualMachineMigratable> vms = null)
		{
			try
			{
				Tracer.Trace("Starting Profile Migration", this, nameof(StartProfileMigration));
				migrationInstance.InitialChecks();
				// + 7 %
				AdvanceProgress(worker);
				
				// Polls every 3 seconds until the host reports that it is configured. It gives up
				// after 51 polls, about 153 seconds, and stops the services either way.
				if (e != null)
				{
					int count = 0;

					do
					{
						Thread.Sleep(3000);
						count++;
					}
					while (!migrationInstance.IsHostAlreadyConfigured() && count <= 50);

					migrationInstance.StopServices();
				}

				// + 7 %
				AdvanceProgress(worker);

				// A null list is replaced, so the config migration and the cleanup step receive
				// the same list instance.
				if (vms == null)
				{
					vms = new List<VirtualMachineMigratable>();
                }
				migrationInstance.MigrateConfigDatabase(vms);
				// + 7 %
				AdvanceProgress(worker);
				
				migrationInstance.VirtualMachineSummaryDatabaseMigration();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.ReplaceDatabases();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.MoveRemainingFiles();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.ReplicationSummaryDatabaseMigration();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.CleanupDatabase(vms);
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.CreateAzureContainers();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.RenewV8Licenses();
				// + 7 %
				AdvanceProgress(worker);

				migrationInstance.MarkInstallationAsMigrated();
				AdvanceProgress(worker, true);

				migrationInstance.DeleteTempFolders();
				AdvanceProgress(worker, true);

				Tracer.Trace("Finished Profile Migration", this, nameof(StartProfileMigration));

				if (e != null)
				{
					migrationInstance.StartServices();
					e.Result = migrationInstance.failedAzureContainerCreations;
					Thread.Sleep(5000);
				}

				//make sure that the progress is 100
				progress = 100;
				// Progress is already 100 here. Adding one step makes it 107, which
				// AdvanceProgress caps back to 100 before the last report.
				AdvanceProgress(worker);
			}
			catch (Exception ex)
			{
				// The error is traced and rethrown, leaving its handling to the caller.
				Tracer.Trace("An error occurred while migrating the v8 profile.", ex, this, nameof(StartProfileMigration));

				throw;
			}
		}

		public void OpenV9ManagementConsole()
		{
			migrationInstance.OpenV9ManagementConsole();
		}

		public void RestartService() => migrationInstance.RestartV8Services();

		/// <summary>
		/// Adds one step and caps the total at 100, or jumps straight to 100 for final steps. The
		/// worker may be null, in which case nothing is reported.
		/// </summary>
		private void AdvanceProgress(BackgroundWorker worker, bool finalProgress = false)
		{
			progress += percentProgressStep;
			if (finalProgress || progress > 100)
			{
				progress = 100;
			}

			worker?.ReportProgress(progress);
		}
	}
}
