/*
 * Extends restore input with iSCSI target settings and instant boot session details. The iSCSI
 * name and port get initializer values on construction; other members stay null, false or the
 * enum's zero value until set.
 */
using Lannoto.Contracts.Data.InstantBoot;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class InstantBootParameters : RestoreParameters
    {
        [DataMember]
        public string ISCSIiqn { get; set; } = "iqn.2015-07.com.lannoto";

        [DataMember]
        public int ISCSIPort { get; set; } = 35200;

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string OldVmSystemGuid { get; set; }

        [DataMember]
        public string InstantBootSessionId { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public InstantBootType InstantBootType { get; set; }
    }
}
