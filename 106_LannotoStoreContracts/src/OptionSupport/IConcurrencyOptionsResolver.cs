/*
 * Resolves the concurrency config to use for a session type and backup location.
 */
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IConcurrencyOptionsResolver : IOptions
    {
        IConcurrencyConfig Resolve(SessionType operationType, BackupLocation location);
    }
}
