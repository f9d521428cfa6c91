/*
 * Request for a reseed export: the restoreable VM versions, the target BackupLocationBrief and the
 * customer id, each under a camelCase key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReseedExportBrief
    {
        [DataMember(Name = "restoreableDetails")]
        public List<RestoreableDetailBrief> RestoreableDetails { get; set; }

        [DataMember(Name = "targetBackupLocation")]
        public BackupLocationBrief TargetBackupLocation { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }
    }
}
