/*
 * Describes a dedup operation on one entity, with its backup location, realm, entity identity and
 * optional encryption key. Encryption is enabled exactly when a key is present. RenderTo flattens
 * these values into a property bag for tracing. The CustomerId, ClusterId and VmId accessors read
 * and write through to the entity as a VirtualMachineIdentifier.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class EntityDescriptor : OperationDescriptor
    {
        public bool EncryptBlocks { get { return EncKey != null; } }
        public EntityIdentifier Entity { get; }
        public readonly BackupLocation Location;
        public readonly Guid RealmId;
        public readonly EncryptionKey EncKey;

        /// <summary>
        /// Internal, so only code in this assembly can construct it directly.
        /// </summary>
        internal EntityDescriptor(BackupLocation location, Guid realmId, EntityIdentifier entity, EncryptionKey encryptionKey, ILogProvider logger)
            : base(logger)
        {
            Entity = entity;
            Location = location;
            RealmId = realmId;
            EncKey = encryptionKey;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            // Location is left out of the bag when it is null, while every other property is
            // always written.
            if (Location != null)
            {
                props.Add(nameof(Location), Location);
            }

            props.Add(nameof(RealmId), RealmId);
            // Only the key's algorithm id is rendered, never the key itself, and 0 is used when no
            // key is set. A caller that passes a bag already holding any of these names gets the
            // exception the IDictionary Add contract specifies for a duplicate key.
            props.Add(nameof(EncKey), EncKey?.AlgorithmId ?? 0);
            props.Add(nameof(Entity), Entity);
        }


        public string CustomerId
        {
            // Each of these accessors casts Entity to VirtualMachineIdentifier, so they throw when
            // the entity is of another identifier type, or null-dereference when it is null.
            set { ((VirtualMachineIdentifier)Entity).CustomerId = value; }
            get { return ((VirtualMachineIdentifier)Entity).CustomerId; }
        }


        public string ClusterId
        {
            set { ((VirtualMachineIdentifier)Entity).ClusterId = value; }
            get { return ((VirtualMachineIdentifier)Entity).ClusterId; }
        }


        public string VmId
        {
            set { ((VirtualMachineIdentifier)Entity).MachineId = value; }
            get { return ((VirtualMachineIdentifier)Entity).MachineId; }
        }
    }
}
