/*
 * Serializable record saying whether a backup chain must be reset at one backup location for one
 * machine, plus the location details and the permission, force and last-format state that go with
 * it. ClusterId and VirtualMachineSystemId are serialized as members of their own, but they hold
 * no state: both read and write through Entity, treating it as a VirtualMachineIdentifier and
 * creating one when a non-null value arrives while Entity is null. GetLogInformation turns every
 * field and the entity's own details into multi-line text for logs.
 */
using Lannoto.Contracts.Data.Reset;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// RESET - means Lannoto DataTransfer service must create a new backup chain
    /// </summary>
    [DataContract]
    public class ResetFlag
    {
        /// <summary>
        /// The type of location the reset is required for
        /// </summary>
        [DataMember]
        public LocationType LocationType { get; set; }

        /// <summary>
        /// Is the reset requirement occuring in a primary location?
        /// </summary>
        [DataMember]
        public bool IsPrimaryLocation { get; set; }

        /// <summary>
        /// FK - location if file copy. Foreign key to where reset request appears (null -> primary)
        /// </summary>
        [DataMember]
        public string LocalLocationVolumeSerialNumber { get; set; }

        [DataMember]
        public string LocalLocationDirectory { get; set; }

        [DataMember]
        public string NetworkLocationUncPath { get; set; }

        [DataMember]
        public string ServerLocationAddress { get; set; }

        [DataMember]
        public string ServerLocationUserName { get; set; }

        [DataMember]
        public bool ResetRequired { get; set; }

        [DataMember]
        public ResetBackupReason ResetRequiredReason { get; set; }

        [DataMember]
        public bool ResetPermissionGranted { get; set; }

        [DataMember]
        public bool ForceReset { get; set; }

        [DataMember]
        public bool BackupTaken { get; set; }

        [DataMember]
        public BackupVersionFormat LastBackupVersionFormat { get; set; }

        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Serialized in the contract even though the value is stored on Entity, so setting it
        /// fills in or creates the entity.
        /// </summary>
        [DataMember]
        public string ClusterId
        {
            get
            {
                // A physical machine has no cluster, so null; any other entity that is not a
                // VirtualMachineIdentifier also gives null through the as-cast below.
                if (Entity == null || Entity is PhysicalMachineIdentifier)
                {
                    return null;
                }

                return (Entity as VirtualMachineIdentifier)?.ClusterId;
            }
            // A non-null value needs Entity to be null or a VirtualMachineIdentifier, because the
            // cast below throws InvalidCastException for any other entity type.
            set
            {
                // only set values on VM entity
                if (value == null)
                {
                    // Null only clears the id on an existing VM entity; it never creates an
                    // entity.
                    if (Entity != null && Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        ((VirtualMachineIdentifier)Entity).ClusterId = null;
                    }

                    // Returning here keeps a null assignment from creating an empty
                    // VirtualMachineIdentifier.
                    return;
                }

                // create the entity if needed
                if (Entity == null) { Entity = new VirtualMachineIdentifier(); }

                ((VirtualMachineIdentifier)Entity).ClusterId = value;
            }
        }

        /// <summary>
        /// Follows the same rules as ClusterId but uses VmId, so setting both properties fills one
        /// shared VirtualMachineIdentifier.
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId
        {
            get
            {
                if (Entity == null || Entity is PhysicalMachineIdentifier)
                {
                    return null;
                }

                return (Entity as VirtualMachineIdentifier)?.VmId;
            }
            set
            {
                // only set values on VM entity
                if (value == null)
                {
                    // As in ClusterId, null clears VmId only when a VM entity already exists.
                    if (Entity != null && Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                    {
                        ((VirtualMachineIdentifier)Entity).VmId = null;
                    }

                    return;
                }

                // create the entity if needed
                if (Entity == null) { Entity = new VirtualMachineIdentifier(); }

                ((VirtualMachineIdentifier)Entity).VmId = value;
            }
        }

        [DataMember]
        public string RealmBlockSizes { get; set; }

        /// <summary>
        /// Gets the log information.
        /// </summary>
        /// <returns></returns>
        public string GetLogInformation()
        {
            // Writes one "Name = value" line per field, and null strings show as nothing after the
            // equals sign; example: LocalLocationDirectory null gives "LocalLocationDirectory = ".
            var details = new System.Text.StringBuilder();
            // These two read through Entity, so they print empty for a physical machine or a
            // missing entity.
            details.AppendLine($"ClusterId = {ClusterId}");
            details.AppendLine($"VirtualMachineSystemId = {VirtualMachineSystemId}");
            details.AppendLine($"LocationType = {LocationType}");
            details.AppendLine($"IsPrimaryLocation = {IsPrimaryLocation}");
            details.AppendLine($"LocalLocationVolumeSerialNumber = {LocalLocationVolumeSerialNumber}");
            details.AppendLine($"LocalLocationDirectory = {LocalLocationDirectory}");
            details.AppendLine($"NetworkLocationUncPath = {NetworkLocationUncPath}");
            details.AppendLine($"ServerLocationAddress = {ServerLocationAddress}");
            details.AppendLine($"ServerLocationUserName = {ServerLocationUserName}");
            details.AppendLine($"ResetRequired = {ResetRequired}");
            details.AppendLine($"ResetRequiredReason = {ResetRequiredReason}");
            details.AppendLine($"ResetPermissionGranted = {ResetPermissionGranted}");
            details.AppendLine($"ForceReset = {ForceReset}");
            details.AppendLine($"BackupTaken = {BackupTaken}");
            // The label is BackupVersionFormat, but the value printed is LastBackupVersionFormat.
            details.AppendLine($"BackupVersionFormat = {LastBackupVersionFormat}");
            details.AppendLine($"RealmBlockSizes = {RealmBlockSizes}");

            // Skipped when Entity is null; otherwise the entity adds its own lines to the same
            // builder, after the fields above.
            Entity?.LogTo(details);

            return details.ToString();
        }
    }
}
