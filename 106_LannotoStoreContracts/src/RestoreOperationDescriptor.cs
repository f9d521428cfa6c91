/*
 * Describes a restore session for one entity at one version, always using SessionType.Restore for
 * the base descriptor.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class RestoreOperationDescriptor : OperationDescriptor
    {
        public readonly EntityIdentifier Entity;

        public readonly DateTime VersionToRestore;

        public bool UseExistingMappingIfFound;

        public RestoreOperationDescriptor(
            Guid jobId,
            string serviceAuthToken,
            DateTime operationStartTimeUtc,
            EntityIdentifier entity,
            DateTime versionToRestore,
            bool disconnectedOperation = false,
			string storeServiceIpOverride = null) : base(jobId, serviceAuthToken, operationStartTimeUtc, SessionType.Restore, disconnectedOperation, storeServiceIpOverride)
        {
            this.VersionToRestore = versionToRestore;
            // A null entity throws ArgumentNullException, after the base constructor has already
            // run.
            this.Entity = entity ?? throw new ArgumentNullException(nameof(entity));
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props.Add(nameof(Entity), Entity);
            // Formats the version with literal separators and the K specifier, so UTC times end in
            // Z, local times carry their offset and unspecified kinds carry nothing.
            props.Add(nameof(VersionToRestore),
                VersionToRestore.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
        }
    }
}
