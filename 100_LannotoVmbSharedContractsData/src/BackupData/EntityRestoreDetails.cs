using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    /// <summary>
    /// KnownType lets a VirtualMachineRestoreDetails travel where the base type is declared in a
    /// data contract. PhysicalMachineFileEntry is the one custom file entry type that
    /// CustomFileEntries carries (one per version of a physical machine).
    /// </summary>
    [KnownType(typeof(VirtualMachineRestoreDetails))]
    [KnownType(typeof(PhysicalMachineFileEntry))]
    [DataContract]
    public class EntityRestoreDetails
    {
        [DataMember]
        public Guid RealmId { get; set; }

        [DataMember]
        public EntityIdentifier Entity { get; set; }

        [DataMember]
        public List<ICustomFileEntry> CustomFileEntries { get; set; }

        [DataMember]
        public string RealmFolderPath { get; set; }

        /// <summary>
        /// Example output: "&lt;entity text&gt; (&lt;realm guid&gt;)"; a null Entity renders as an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            return $"{Entity} ({RealmId})";
        }
    }
}
