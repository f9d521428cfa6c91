using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;


namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// AddedAsDefault has no DataMember attribute, so it is not part of the contract and is lost
    /// when this object is serialized as a data contract.
    /// </summary>
    [DataContract]
    public class VirtualMachineOffsiteLocationPool : IIdentifiable
    {
        public VirtualMachineOffsiteLocationPool()
        {
        }

        /// <summary>
        /// The ID joins both keys with a pipe: "vm1" and "poolA" give "vm1|poolA". One VM and pool
        /// pair therefore always yields the same ID.
        /// </summary>
        public VirtualMachineOffsiteLocationPool(string virtualMachineId, string backupLocationPoolId)
        {
            ID = virtualMachineId + "|" + backupLocationPoolId;
            VirtualMachineId = virtualMachineId;
            BackupLocationPoolId = backupLocationPoolId;
        }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }

        /// <summary>
        /// if true then this VM has been added to a default iffy backup location pool
        /// we can remove then any time that we want to for any reason
        /// if false then the customer added the vm to a default iffy location pool
        /// we will never remove it if false
        /// </summary>
        public bool AddedAsDefault { get; set; }
    }
}
