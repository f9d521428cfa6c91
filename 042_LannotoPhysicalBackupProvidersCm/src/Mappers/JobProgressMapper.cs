/*
 * Builds the WelleRix ActivityContainer that reports a job's progress. Status and result both come
 * from JobStatusMapper, and the operation kind comes through a ToJobOperationType extension.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Activity;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using static Lannoto.PhysicalBackup.Providers.CmcClient.CmcClientProvider;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class JobProgressMapper
    {
        /// <summary>
        /// Returns null for a null progress. Otherwise one JobStatus feeds both Status and
        /// OperationResult, so a Running job shows Processing with an Unknown result, and a
        /// Completed one shows Finished with Success.
        /// </summary>
        public static ActivityContainer ToActivityContainer(
            this JobProgress jobProgress)
        {
            if (jobProgress == null)
            {
                return null;
            }
            // Total is fixed at 100, so Current is read as a percentage. The cast to long drops
            // any fraction, so 42.9 percent shows as 42. The job is always tagged as a physical
            // server host.
            ActivityContainer activityContainer = new ActivityContainer()
            {
                Status = jobProgress.JobStatus.ToOperationControllerStatus(),
                Progress = new ActivityProgress
                {
                    Total = 100,
                    Visible = true,
                    AllowAbort = jobProgress.AllowAbort,
                    Current = (long)jobProgress.Progress.Percentage,
                    ShowMarquee = jobProgress.Progress.ShowMarquee,
                    CurrentOperationCode = jobProgress.Progress.JobCode
                },
                Job = new ActivityJob()
                {
                    ID = jobProgress.Id,
                    HostType = HostType.PhysicalServer,
                    VmName = UIFunctions.GetMachineName(),
                    OperationResult = jobProgress.JobStatus.ToOperationResult(),
                    JobOperationType = jobProgress.JobOperationType.ToJobOperationType()
                }
            };
            return activityContainer;
        }
    }
}
