using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Contains data for a session that will work upon a specific entity.
    /// </summary>
    public class EntitySessionOperationDescriptor : RealmSessionOperationDescriptor
    {
        public readonly EntityIdentifier Entity;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Entity is not assigned anywhere in this class, and rendering throws if it is null.
            Entity.RenderTo(props);
        }
    }
}
