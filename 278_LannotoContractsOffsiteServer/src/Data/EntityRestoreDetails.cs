/*
 * Data contract describing what can be restored for one entity: its identifier, its custom file
 * entries and a realm folder path.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    [DataContract]
    [KnownType(typeof(BackupHistory))]
    [KnownType(typeof(PhysicalMachineFileEntry))]
    public class EntityRestoreDetails
    {
        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Entries are typed by interface, so the KnownType attributes on the class let the
        /// serializer accept the concrete entry types.
        /// </summary>
        [DataMember]
        public List<ICustomFileEntry> CustomFileEntries { get; set; }

        [DataMember]
        public string RealmFolderPath { get; set; }
    }
}
