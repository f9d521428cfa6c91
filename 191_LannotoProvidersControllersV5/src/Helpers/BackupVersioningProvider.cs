using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.Config;

namespace Lannoto.Providers.ControllersV5.Helpers
{
  /// <summary>
  /// This class provides methods for querying the version formats in use for the back up jobs.
  /// </summary>
  public static class BackupVersioningProvider
  {
    #region Public Interface

    /// <summary>
    /// This method returns the backup version format to use for the given job.
    /// </summary>
    /// <param name="configProvider">The configuration provider.</param>
    /// <param name="job">The job to examine.</param>
    public static BackupVersionFormat GetLastBackupVersionFormat(IConfig configProvider, Job job)
    {
      //Default the version to the current to ensure that backups are not scheduled if an unexpected exception happens while doing the query.
      var response = BackupVersionFormat.Desired_VHDX_AVHDX;

      //Make sure no field is null or else odd errors cascade. 
      var resetFlags = new List<ResetFlag>();

      // Only virtual machine backups are checked; every other operation type keeps the native
      // default.
      switch (job.JobType.OperationType)
      {
        case JobOperationType.BackupVm:
        {
          VirtualMachine virtualMachine;
          using (var cfgContext = configProvider.DbContext)
          {
            using (var cfgUow = cfgContext.CreateUnitOfWork(true))
            {
              // The virtual machine is read inside the unit of work, but its settings are used
              // after the context is disposed, so they must already be loaded here.
              virtualMachine = cfgUow.VirtualMachines.Get(job.VirtualMachineDbId, false);

              var versions = new List<BackupLocation>();

              //Here get the list of the backup locations to examine. If the job has an override, only the override path.
              // Otherwise fetch all locations of the primary repository pool.
              try
              {
                var jobBackupLocationOverride = ((BackupParameters)job.OperationParameters).BackupLocationOverride;
                if (jobBackupLocationOverride == null)
                {
                  // This assigns the pool's own list rather than a copy, so the loop below must
                  // only read from it.
                  versions = virtualMachine.PrimaryRepositoryPool.BackupLocations;
                }
                else
                {
                  versions.Add(jobBackupLocationOverride);
                }
              }
              catch (Exception)
              {
                // Any failure reading the override, including job parameters that are not
                // BackupParameters or a missing repository pool, surfaces as this single coded
                // error.
                throw new Exception("ALTERR_BACKUPVERSIONSINGPROVIDER_002");
              }

              //Here for each entry are computed the backup versions flags.
              foreach (var repositoryVersion in versions)
              {
                //NOTE: Here we have the logical version of the back up locations, but we do not have
                // hard set wether the pool is primary or not. Get via virtualMachine as the pool is the same for all backup locations
                // alternatively it is possible to use the IsPrimary from the repositoryVersion but 
                // this is not hard set all 11.3 versions and the UI should hard set this
                var resetFlag = cfgUow.ResetFlags.Get(
                  new ClusterVmIdentifier {ClusterId = job.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId},
                  repositoryVersion, virtualMachine.PrimaryRepositoryPool.IsPrimary);

                // Null flags are kept in the list; both rules below skip them, so a location with
                // no stored flag counts as neither format.
                resetFlags.Add(resetFlag);
              }
            }
          }

          //Here the logic checks if there is a legacy VHD backup on any of the configured repositories.
          if (resetFlags.Any(x => (x != null) && x.LastBackupVersionFormat == BackupVersionFormat.Mixed_Vhd_Vhdx_Avhdx))
          {
            //RULE#1: If there is any legacy or legacy compatible backup
            // then keep the configuration legacy compatible.
            response = BackupVersionFormat.Mixed_Vhd_Vhdx_Avhdx;

            //Unless the current setting is the native format, the reply stays legacy compatible.
            if (virtualMachine.BackupSettings.BackupVersionFormat !=
                BackupVersionFormat.Desired_VHDX_AVHDX)
              break;

            //If the current setting is the native format, reply with the native format.
            response = BackupVersionFormat.Desired_VHDX_AVHDX;
            // A legacy location takes precedence over rule 2, so a job set to the native format is
            // never blocked when legacy backups also exist.
            break;
          }

          //RULE#2: If this is a legacy compatible job and there is any native backup then get into
          // a state that does not allow backups. The user has to manually remove the backups.
          if (!resetFlags.Any(x => (x != null) && x.LastBackupVersionFormat == BackupVersionFormat.Desired_VHDX_AVHDX) ||
              virtualMachine.BackupSettings.BackupVersionFormat != BackupVersionFormat.Mixed_Vhd_Vhdx_Avhdx)
            break;

          // Reached only when the job's own setting is the legacy compatible format and at least
          // one location holds a native backup; the job is blocked until those backups are
          // removed.
          throw new Exception("ALTERR_BACKUPVERSIONSINGPROVIDER_001");
        }

        //NOTE: Other jobs fall here and return the default format.
        default:
          // Returns the native default set at the top of the method.
          break;
      }

      //Return the result.
      return response;
    }

    #endregion Public Interface
  }
}
