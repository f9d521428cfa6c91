/*
 * Deletes one entity by identifier and reports a GroundLayerOperationStatus.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.DeleteEntity
{
    public interface IDeleteEntityProvider
    {
        GroundLayerOperationStatus DeleteEntity(EntityIdentifier entity);
    }
}
