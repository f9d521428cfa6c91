/*
 * Parallelism settings paired with a Matches test over session type, storage medium and S3
 * location type.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IConcurrencyConfig : IOptions
    {
        int DegreeOfParallelism { get; }
        int BufferDegreeOfParallelism { get; }
        bool Matches(SessionType operationType, StorageMedium storageMedium, S3BackupLocationType type);
    }
}
