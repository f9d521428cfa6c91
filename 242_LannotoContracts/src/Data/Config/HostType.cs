/*
 * Data-contract enum of host platform; Unknown (0) is also what VirtualMachineRestoreDetails sets
 * by default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum HostType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        HyperV,
	    [EnumMember]
        VmWare,
        [EnumMember]
        Standalone
    }
}
