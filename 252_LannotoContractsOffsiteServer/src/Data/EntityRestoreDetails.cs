/*
 * Serializable restore description for one entity: its identifier, its custom file entries and a
 * realm folder path.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    /// <summary>
    /// The known types let the data contract serializer accept these concrete classes where a
    /// member is declared by an interface or base type, as CustomFileEntries is.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PhysicalMachineFileEntry))]
    [KnownType(typeof(BackupHistory))]
    public class EntityRestoreDetails
    {
        [DataMember] public EntityIdentifier Entity { get; set; }

        [DataMember] public List<ICustomFileEntry> CustomFileEntries { get; set; }

        [DataMember] public string RealmFolderPath { get; set; }
    }
}
