/*
 * Implements the entity-delete provider contract by refusing every request: DeleteEntity always
 * throws NotSupportedException and never returns a status.
 */
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;

namespace Lannoto.Store.Foundation.Providers.Common.DeleteEntity
{
    class ImmutableDeleteEntityProvider : IDeleteEntityProvider
    {
        public GroundLayerOperationStatus DeleteEntity(EntityIdentifier entity)
        {
            throw new NotSupportedException("DeleteEntity not supported for immutable backup locations");
        }
    }
}
