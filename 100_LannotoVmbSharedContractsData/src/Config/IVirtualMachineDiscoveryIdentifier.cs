/*
 * Identity fields of a discovered VM: its host, record ID, licence, name, system ID and VM type,
 * all settable.
 */
namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public interface IVirtualMachineDiscoveryIdentifier
    {
        string HostId { get; set; }
        string ID { get; set; }
        string LicenseId { get; set; }
        string VirtualMachineName { get; set; }
        string VirtualMachineSystemId { get; set; }
        VirtualMachineType VirtualMachineType { get; set; }
    }
}
