/*
 * Sets up a virtual machine restore: the machine's name, RamSize as an int with no unit given, and
 * whether to disable its network card.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerVirtualMachineRestoreDetails
    {
        #region Properties

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public int RamSize { get; set; }

        [DataMember]
        public bool DisableNetworkCard { get; set; }

        #endregion
    }
}
