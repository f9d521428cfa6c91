/*
 * Translates an active job checker type into its matching job operation type through an extension
 * method on the checker enum.
 */
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class JobCheckerTypeMapper
    {
        public static JobOperationType MapExclusiveOperationType(this ActiveJobCheckerType activeJobCheckerType)
        {
            switch (activeJobCheckerType)
            {
                case ActiveJobCheckerType.FileLevelRestore:
                    return JobOperationType.FileLevelRestore;
                case ActiveJobCheckerType.DriveCryptoOperation:
                    return JobOperationType.ReplicationCryptoOperation;
                // Any checker type without an explicit case here maps to NotSpecified.
                default:
                    return JobOperationType.NotSpecified;
            }
        }
    }
}
