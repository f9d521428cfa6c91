/*
 * Explains why a backup must be reset after corruption: a reason, plus the realm ID, realm
 * selector or entity that identifies what went missing. Static factories build each case through
 * the private reason constructor and object initialisers. CustomerId, ClusterId and VmId are flat
 * views onto Entity when it is a virtual machine identifier. Setting one of them can create that
 * identifier.
 */
using System;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Reset;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class ResetCorruptionDetail
    {
        [DataMember]
        public ResetBackupReason Reason;
        /// <summary>
        /// Guid.Empty means no realm is named; only the factories that take a realm ID set it.
        /// </summary>
        [DataMember]
        public Guid RealmId = Guid.Empty;
        [DataMember]
        public RealmSelector RealmSelector;
        [DataMember]
        public EntityIdentifier Entity;

        /// <summary>
        /// Leaves Reason at its default value and every reference member null.
        /// </summary>
        public ResetCorruptionDetail()
        {
        }

        /// <summary>
        /// Private, so callers that have a reason use the factories below.
        /// </summary>
        private ResetCorruptionDetail(ResetBackupReason reason)
        {
            Reason = reason;
        }

        public override string ToString()
        {
            return Reason.ToString();
        }

        public static ResetCorruptionDetail CreateRealmDbMissingDetail()
        {
            return new ResetCorruptionDetail(ResetBackupReason.RealmDbMissing);
        }

        /// <summary>
        /// Overload for a missing realm named by ID; the selector overload below records
        /// RealmMissingBySelector instead.
        /// </summary>
        public static ResetCorruptionDetail CreateRealmMissingDetail(Guid realmId)
        {
            return new ResetCorruptionDetail(ResetBackupReason.RealmMissingById) {RealmId = realmId};
        }
        
        public static ResetCorruptionDetail CreateRealmMissingDetail(RealmSelector selector)
        {
            return new ResetCorruptionDetail(ResetBackupReason.RealmMissingBySelector) {RealmSelector = selector};
        }

        public static ResetCorruptionDetail CreateTrackingFileMissingDetail(Guid realmId)
        {
            return new ResetCorruptionDetail(ResetBackupReason.TrackingFileMissing) {RealmId = realmId};
        }

        /// <summary>
        /// The string properties build Entity. The first non-null value creates a
        /// VirtualMachineIdentifier, so customerId "c1" with clusterId and vmId null leaves a VM
        /// identifier with only CustomerId set. All three null leaves Entity null.
        /// </summary>
        public static ResetCorruptionDetail CreateVmFileMissingDetail(Guid realmId, string customerId, string clusterId, string vmId)
        {
            return new ResetCorruptionDetail(ResetBackupReason.VmFileMissing)
            {
                RealmId = realmId,
                CustomerId = customerId,
                ClusterId = clusterId,
                VmId = vmId
            };
        }

        /// <summary>
        /// Accepts any EntityIdentifier and records the VmFileMissing reason.
        /// </summary>
        public static ResetCorruptionDetail CreateEntityFileMissingDetail(Guid realmId, EntityIdentifier entity)
        {
            return new ResetCorruptionDetail(ResetBackupReason.VmFileMissing)
            {
                RealmId = realmId,
                Entity = entity
            };
        }

        [DataMember]
        public string CustomerId
        {
            // Yields null for a physical machine entity, for any other type that is not a
            // VirtualMachineIdentifier, and when Entity is null.
            get => Entity is PhysicalMachineIdentifier ? null : (Entity as VirtualMachineIdentifier)?.CustomerId;
            set
            {
                // Null clears the value only when Entity reports the VirtualMachine type; with no
                // entity, nothing happens and no entity is created.
                if (value == null)
                {
                    if (Entity?.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        ((VirtualMachineIdentifier)Entity).CustomerId = null;
                    }
                }
                else
                {
                    // A non-null value creates a VM identifier when Entity is null. If Entity
                    // holds an object that is not a VirtualMachineIdentifier, the cast throws
                    // InvalidCastException.
                    Entity ??= new VirtualMachineIdentifier();
                    ((VirtualMachineIdentifier)Entity).CustomerId = value;
                }
            }
        }

        /// <summary>
        /// Follows the same get and set rules as CustomerId, applied to the cluster ID.
        /// </summary>
        [DataMember]
        public string ClusterId
        {
            get => Entity is PhysicalMachineIdentifier ? null : (Entity as VirtualMachineIdentifier)?.ClusterId;
            set
            {
                if (value == null)
                {
                    if (Entity?.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        ((VirtualMachineIdentifier)Entity).ClusterId = null;
                    }
                }
                else
                {
                    Entity ??= new VirtualMachineIdentifier();
                    ((VirtualMachineIdentifier)Entity).ClusterId = value;
                }
            }
        }

        /// <summary>
        /// Follows the same get and set rules as CustomerId, applied to the VM ID.
        /// </summary>
        [DataMember]
        public string VmId
        {
            get => Entity is PhysicalMachineIdentifier ? null : (Entity as VirtualMachineIdentifier)?.VmId;
            set
            {
                if (value == null)
                {
                    if (Entity?.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        ((VirtualMachineIdentifier)Entity).VmId = null;
                    }
                }
                else
                {
                    Entity ??= new VirtualMachineIdentifier();
                    ((VirtualMachineIdentifier)Entity).VmId = value;
                }
            }
        }
    }
}
