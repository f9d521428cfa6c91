/*
 * Extends the shared ResetFlag with the VM's database ID and name and its host's ID, name and
 * numeric kind, so one object carries both the flag and its display context.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class ResetFlagExtended : Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag
    {
        [DataMember] public string VirtualMachineDbId { get; set; }
        [DataMember] public string VirtualMachineName { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public string HostId { get; set; }
        [DataMember] public int HostType { get; set; }
    }
}
