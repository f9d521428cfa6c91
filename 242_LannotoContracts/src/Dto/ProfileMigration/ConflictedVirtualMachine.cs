/*
 * Names a virtual machine in conflict by its cluster id and its system id.
 */
namespace Lannoto.Contracts.Dto.ProfileMigration
{
    public class ConflictedVirtualMachine
    {
        public string Name { get; set; }
        public string ClusterId { get; set; }
        public string VirtualMachineSystemId { get; set; }
    }
}
