/*
 * Converts reset parameters between the contract object and its UI brief, passing the single reset
 * location through the shared backup-location mapper wrapped in a one-element list.
 */
namespace Lannoto.UI.Service.Mappers
{
    using System.Collections.Generic;
    using System.Linq;

    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Reset;
    using Lannoto.UI.Service.Interface.Dto;

    public class ResetParametersMapper
    {
        public ResetParametersBrief Map(ResetParameters resetParameters)
        {
            var backupLocationBriefs = BackupLocationMapper.MapBackupLocationBriefs(new List<BackupLocation> { resetParameters.ResetLocation });
            // Reuses the result if it is already an IList, otherwise materializes it once so Any
            // and First do not enumerate it twice.
            var list = backupLocationBriefs as IList<BackupLocationBrief> ?? backupLocationBriefs.ToList();

            if (backupLocationBriefs != null && list.Any())
            {
                return new ResetParametersBrief
                {
                    JobId = resetParameters.Job.ID,
                    HostName = resetParameters.Job.HostLabel,
                    VmName = resetParameters.Job.VmName,
                    ResetLocation = list.First(),
                    ResetBackupReason = (int)resetParameters.ResetBackupReason
                };
            }

            // Reached when the location mapper yields no brief, so callers must handle null.
            return null;
        }

        /// <summary>
        /// The brief holds no job data, so the caller supplies both jobs.
        /// </summary>
        public ResetParameters Map(ResetParametersBrief resetParametersBrief, Job sessionJob, Job retryJob)
        {
            return new ResetParameters((ResetBackupReason)resetParametersBrief.ResetBackupReason, sessionJob, retryJob, BackupLocationMapper.MapBackupLocation(resetParametersBrief.ResetLocation));
        }
    }
}
