/*
 * Reduces the agent's ResultType to the platform's OperationResult: Warning counts as Success,
 * Failed stays Failed, and any other value becomes Unknown.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class ResultTypeMapper
    {
        public static OperationResult ToOperationResult(this ResultType resultType)
        {
            switch (resultType)
            {
                case ResultType.Success:
                case ResultType.Warning:
                    return OperationResult.Success;
                case ResultType.Failed:
                    return OperationResult.Failed;
                default:
                    return OperationResult.Unknown;
            }
        }
    }
}
