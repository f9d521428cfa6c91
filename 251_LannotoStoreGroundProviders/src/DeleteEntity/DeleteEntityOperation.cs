/*
 * Wraps one entity identifier and a delete provider, both given to the constructor, and deletes by
 * passing that identifier to the provider and returning the provider's status as is.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;

namespace Lannoto.Store.Ground.Providers.DeleteEntity
{
    /// <summary>
    /// Ground-level operation that completes the deletion of an entity.
    /// </summary>
    internal class DeleteEntityOperation : IDeleteEntityOperation
    {
        private readonly IDeleteEntityProvider _deleteEntityProvider;
        private readonly EntityIdentifier _entity;

        /// <summary>
        /// The installer fills the entity argument from the Entity of the session descriptor held
        /// in the basket.
        /// </summary>
        public DeleteEntityOperation(IDeleteEntityProvider deleteEntityProvider, EntityIdentifier entity)
        {
            _deleteEntityProvider = deleteEntityProvider;
            _entity = entity;
        }

        #region Implementation of IDeleteEntityOperation
        public GroundLayerOperationStatus DeleteEntity()
        {
            return _deleteEntityProvider.DeleteEntity(_entity);
        }
        #endregion
    }
}
