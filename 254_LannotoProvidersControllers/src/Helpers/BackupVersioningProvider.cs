/*
 * Decides which backup version format a job writes by weighing the VM's configured format against
 * the format last written to each of its backup locations, which the reset flags record. It reads
 * the VM and those flags in one configuration unit of work and refuses to go back from Version2
 * data to Version1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;

namespace Lannoto.Providers.Controllers.Helpers
{
    public static class BackupVersioningProvider
    {
        /// <summary>
        /// Only backup jobs are examined; every other operation type returns the Version2 default.
        /// </summary>
        public static BackupVersionFormat GetLastBackupVersionFormat(IConfig configProvider, Job job)
        {
            VirtualMachine vm;
            var jobVersionFormat = BackupVersionFormat.Version2;
            var resetFlags = new List<ResetFlag>();
            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    vm = null;
                    using (var configUow = configProvider.GetConfigUow(true))
                    {
                        vm = configUow.VirtualMachines.Get(job.VirtualMachineDbId, false);
                        var backupLocations = new List<BackupLocation>();
                        // Any failure while reading the locations, including job parameters that
                        // are not BackupParameters, is reported as
                        // ALTERR_BACKUPVERSIONSINGPROVIDER_002.
                        try
                        {
                            var backupLocation = ((Lannoto.Contracts.Data.Jobs.OperationParameters.BackupParameters)job.OperationParameters)
                                .BackupLocationOverride;
                            // An override location replaces the pool's locations entirely.
                            if (backupLocation == null)
                            {
                                backupLocations = vm.PrimaryRepositoryPool.BackupLocations;
                            }
                            else
                            {
                                backupLocations.Add(backupLocation);
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception(
                                $"{nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_BACKUPVERSIONSINGPROVIDER_002)}");
                        }

                        foreach (var backupLocation in backupLocations)
                        {
                            // Looks up one reset flag per location; a missing flag is kept as null
                            // and ignored below.
                            var resetFlag = configUow.ResetFlags.Get(
                                new ClusterVmIdentifier
                                {
                                    ClusterId = job.ClusterId,
                                    VirtualMachineSystemId = job.VirtualMachineSystemId
                                }, backupLocation, vm.PrimaryRepositoryPool.IsPrimary);

                            resetFlags.Add(resetFlag);
                        }
                    }

                    // If any location last used Version1, the job stays on Version1 unless the VM
                    // now asks for Version2, and the Version2 check below is skipped. Example:
                    // flags of Version1 and Version2 with a VM setting of Version1 give Version1.
                    if (resetFlags.Any(x => x != null && x.LastBackupVersionFormat == BackupVersionFormat.Version1))
                    {
                        jobVersionFormat = BackupVersionFormat.Version1;
                        switch (vm.BackupSettings.BackupVersionFormat)
                        {
                            case BackupVersionFormat.Version2:
                                jobVersionFormat = BackupVersionFormat.Version2;
                                break;
                        }

                        break;
                    }

                    // Once any location holds Version2 data, a VM set back to Version1 is refused
                    // with ALTERR_BACKUPVERSIONSINGPROVIDER_001; otherwise the Version2 default is
                    // kept.
                    if (resetFlags.Any(x => x != null && x.LastBackupVersionFormat == BackupVersionFormat.Version2))
                    {
                        if (vm.BackupSettings.BackupVersionFormat == BackupVersionFormat.Version1)
                        {
                            throw new Exception(
                                $"{nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_BACKUPVERSIONSINGPROVIDER_001)}");
                        }
                    }

                    break;
            }

            return jobVersionFormat;
        }
    }
}
