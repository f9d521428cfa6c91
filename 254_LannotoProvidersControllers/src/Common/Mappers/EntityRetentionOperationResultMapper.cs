/*
 * Translates a ground-layer operation status into an entity retention result. Success, Warning and
 * Fail map one to one.
 */
using System;
using Lannoto.Providers.Controllers.Common.Contracts.Maintenance;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Controllers.Common.Mappers
{
    internal static class EntityRetentionOperationResultMapper
    {
        public static EntityRetentionOperationResult ToEntityRetentionOperationResult(this GroundLayerOperationStatus operationStatus)
        {
            switch (operationStatus)
            {
                case GroundLayerOperationStatus.Success:
                    return EntityRetentionOperationResult.Success;

                case GroundLayerOperationStatus.Warning:
                    return EntityRetentionOperationResult.Warning;

                case GroundLayerOperationStatus.Fail:
                    return EntityRetentionOperationResult.Fail;

                default:
                    // Any other status is rejected with NotSupportedException, and the message
                    // names the status.
                    throw new NotSupportedException($"Operation status {operationStatus} not supported");
            }
        }
    }
}
