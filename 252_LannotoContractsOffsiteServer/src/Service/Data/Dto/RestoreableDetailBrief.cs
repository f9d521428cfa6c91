/*
 * Pins one VM to a specific version by its timestamp, plus a realm Guid; ReseedExportBrief lists
 * these.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class RestoreableDetailBrief
    {
        [DataMember(Name = "virtualMachine")]
        public VirtualMachineBrief VirtualMachine { get; set; }

        [DataMember(Name = "versionTimestamp")]
        public DateTime VersionTimestamp { get; set; }

        [DataMember(Name = "realmId")]
        public Guid RealmId { get; set; }
    }
}
