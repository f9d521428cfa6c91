/*
 * Bundles the inputs for picking a realm: a selector, whether a missing realm may be created, and
 * the entity involved. It also defines the error raised when selection fails. The constructor
 * decodes the selector's partition to reject any selector that already carries a dedup set.
 */
using System;

using System.Collections.Generic;

using Lannoto.Common.Tracing.Formatters;



namespace Lannoto.Store.Contracts
{
    public class RealmSelectionDescriptor : IRenderableAsProperties
    {
        public readonly RealmSelector RealmSelector;

        public readonly bool CanCreateRealm;

        public readonly EntityIdentifier Entity;

        public RealmSelectionDescriptor(RealmSelector realmSelector, bool canCreateRealm, EntityIdentifier entity)
        {
            // GetDecodedPartition decodes EncodedPartition, treating null as empty, so a malformed
            // partition string throws here as well; a DedupSet component makes the selector
            // invalid.
            if (realmSelector.GetDecodedPartition().DedupSet != null)
            {
                throw new ArgumentException($"Invalid realm selector: dedup set cannot be explicitly set", nameof(realmSelector));
            }

            RealmSelector = realmSelector;
            CanCreateRealm = canCreateRealm;
            Entity = entity;

        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(RealmSelector)] = RealmSelector;
            props[nameof(CanCreateRealm)] = CanCreateRealm;
            props[nameof(Entity)] = Entity;
        }
    }

    /// <summary>
    /// Thrown when there is a problem choosing a realm with the given realm selector.
    /// </summary>
    public class RealmSelectionException : Lannoto.Common.Error.LannotoError
    {
        /// <summary>
        /// Instantiates a new <see cref="RealmSelectionException"/> with the given message.
        /// </summary>
        /// <param name="message">Error message</param>
        public RealmSelectionException(string message) : this(
            "RealmSelectionError",
            typeof(Lannoto.Store.Contracts.Resource.Properties.Resources),
            message)
        {
        }

        protected RealmSelectionException(string key, System.Type resourceType, string message)
            : base(key, resourceType, new[] { message })
        {
            // The message is passed as the sole resource argument and is also stored as the detail
            // message on the error info.
            this.ErrorInfo.DetailMessage = message;
        }
    }
}
