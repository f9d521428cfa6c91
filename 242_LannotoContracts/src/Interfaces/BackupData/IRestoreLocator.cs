/*
 * Declares one cancellable lookup that returns restore details for entities of one EntityTypes
 * value at a backup location, narrowed to the given EntityIdentifier array.
 */
using System.Threading;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using EntityTypes = Lannoto.Store.Contracts.EntityIdentifier.EntityTypes;

namespace Lannoto.Contracts.Interfaces.BackupData
{
    public interface IRestoreLocator
    {
        EntityRestoreDetails[] GetRestoreDetails(BackupLocation location, EntityTypes entityType, EntityIdentifier[] onlyForEntities, CancellationToken cancellation);
    }
}
