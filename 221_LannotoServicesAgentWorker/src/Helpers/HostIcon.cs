/*
 * Icon-font CSS class names, one for each kind of host platform, used to pick a host's icon.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class HostIcon
    {
        public const string VmWare = "fo-vmware";
        public const string HyperV = "fa-windows";
        public const string PhysicalServer = "fa-hdd-o";
        public const string Proxmox = "fon-proxmox";
    }
}
