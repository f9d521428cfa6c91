using Lannoto.Store.Contracts;
using VmbData = Lannoto.Vmb.SharedContracts.Data;

namespace Lannoto.Providers.SblStore.Mappers
{
    public static class OperationResultMapper
    {
        /// <summary>
        /// A null result counts as Failed; so do all results other than success and cancellation.
        /// </summary>
        public static GroundLayerOperationStatus ToGroundLayerOperationStatus(this VmbData.Controllers.BaseOperationResult returnResult)
        {
            if (returnResult == null)
            {
                return GroundLayerOperationStatus.Failed;
            }

            switch (returnResult.JobResult)
            {
                case VmbData.Controllers.BaseResult.Succeeded:
                    // A success with warnings keeps its warnings as CompletedWithWarnings.
                    return returnResult.HasWarnings ? GroundLayerOperationStatus.CompletedWithWarnings : GroundLayerOperationStatus.Completed;
                case VmbData.Controllers.BaseResult.Cancelled:
                    return GroundLayerOperationStatus.Cancelled;
                default:
                    return GroundLayerOperationStatus.Failed;
            }
        }

        /// <summary>
        /// Both completed states map to Succeeded, so the warning detail is lost in this direction.
        /// </summary>
        public static VmbData.Controllers.BaseResult ToBaseResult(this GroundLayerOperationStatus status)
        {
            switch (status)
            {
                case GroundLayerOperationStatus.Completed:
                case GroundLayerOperationStatus.CompletedWithWarnings:
                    return VmbData.Controllers.BaseResult.Succeeded;
                case GroundLayerOperationStatus.NotStarted:
                    return VmbData.Controllers.BaseResult.NotStarted;
                case GroundLayerOperationStatus.Cancelled:
                    return VmbData.Controllers.BaseResult.Cancelled;
                case GroundLayerOperationStatus.Failed:
                    return VmbData.Controllers.BaseResult.Failed;
                default:
                    return VmbData.Controllers.BaseResult.Unknown;
            }
        }
    }
}
