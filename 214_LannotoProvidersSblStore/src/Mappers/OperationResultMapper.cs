/*
 * Converts between job operation results and ground-layer operation statuses in both directions.
 * The mapping is lossy, so a round trip may not return the starting value.
 */
using Lannoto.Store.Contracts;
using VmbData = Lannoto.Vmb.SharedContracts.Data;

namespace Lannoto.Providers.SblStore.Mappers
{
    public static class OperationResultMapper
    {
        public static GroundLayerOperationStatus ToGroundLayerOperationStatus(this VmbData.Controllers.BaseOperationResult returnResult)
        {
            // A missing result is treated as a failure rather than raising an exception.
            if (returnResult == null)
            {
                return GroundLayerOperationStatus.Fail;
            }

            switch (returnResult.JobResult)
            {
                case VmbData.Controllers.BaseResult.Success:
                    // Success with HasWarnings becomes Warning. Every JobResult other than Success
                    // and Aborted, including Postponed, becomes Fail.
                    return returnResult.HasWarnings ? GroundLayerOperationStatus.Warning : GroundLayerOperationStatus.Success;
                case VmbData.Controllers.BaseResult.Aborted:
                    return GroundLayerOperationStatus.Cancelled;
                default:
                    return GroundLayerOperationStatus.Fail;
            }
        }

        /// <summary>
        /// Warning and Success both collapse to BaseResult.Success, so warnings are dropped on the
        /// way back. Postponed is kept here even though the reverse method never produces it.
        /// </summary>
        public static VmbData.Controllers.BaseResult ToBaseResult(this GroundLayerOperationStatus status)
        {
            switch (status)
            {
                case GroundLayerOperationStatus.Success:
                case GroundLayerOperationStatus.Warning:
                    return VmbData.Controllers.BaseResult.Success;
                case GroundLayerOperationStatus.Postponed:
                    return VmbData.Controllers.BaseResult.Postponed;
                case GroundLayerOperationStatus.Cancelled:
                    return VmbData.Controllers.BaseResult.Aborted;
                case GroundLayerOperationStatus.Fail:
                    return VmbData.Controllers.BaseResult.Failed;
                default:
                    return VmbData.Controllers.BaseResult.Unknown;
            }
        }
    }
}
