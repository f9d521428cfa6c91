using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    //IMPORTANT: Note this exact name. Otherwise, the serializer will NOT know what to expect.
    //Make sure any operation addition is reflected in this.
    [DataContract]
    public class InstantBootParameters : RestoreParameters
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string OldVmSystemGuid { get; set; }

        /// <summary>
        /// Optional value stored in an instant boot history if the IB was lost. By specifying this instant boot history ID, we can try to store it into the final new IB history so the user is not confused.
        /// </summary>
        [DataMember]
        public string InstantBootSessionId { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public InstantBootType InstantBootType { get; set; }

        /// <summary>
        /// The default iSCSI target name and port are used unless the caller sets other values.
        /// </summary>
        [DataMember]
        public string ISCSIiqn { get; set; } = "iqn.2015-07.example.backupvendor";

        [DataMember]
        public int ISCSIPort { get; set; } = 35200;
    }
}
