/*
 * Derives the two WelleRix views of a job's state, its final result and its controller phase, from
 * the agent's JobStatus.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class JobStatusMapper
    {
        /// <summary>
        /// Jobs still Running or Waiting have no result yet and report Unknown, as do unlisted
        /// statuses. Only Completed, Cancelled and Failed give a definite result.
        /// </summary>
        public static OperationResult ToOperationResult(this JobStatus jobStatus)
        {
            switch (jobStatus)
            {
                case JobStatus.Completed:
                    return OperationResult.Success;
                case JobStatus.Cancelled:
                    return OperationResult.Aborted;
                case JobStatus.Running:
                case JobStatus.Waiting:
                    return OperationResult.Unknown;
                case JobStatus.Failed:
                    return OperationResult.Failed;
                default:
                    return OperationResult.Unknown;
            }
        }

        /// <summary>
        /// Every status other than Waiting and Running, whether Completed, Cancelled, Failed or
        /// unlisted, is treated as Finished.
        /// </summary>
        public static OperationControllerStatus ToOperationControllerStatus(this JobStatus jobStatus)
        {
            switch (jobStatus)
            {
                case JobStatus.Waiting:
                    return OperationControllerStatus.Pending;
                case JobStatus.Running:
                    return OperationControllerStatus.Processing;
                default:
                    return OperationControllerStatus.Finished;
            }
        }
    }
}
