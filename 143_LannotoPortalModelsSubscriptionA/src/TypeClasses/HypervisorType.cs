namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    /// <summary>
    /// Unset fields read as Unknown (0); new members need a fresh number.
    /// </summary>
    public enum HypervisorType
    {
        Unknown = 0,
        HyperV = 1,
        VMWare = 2,
        Mixed = 3,
        Proxmox = 4,
        // Appended for the licensing provider (210), which names them.
        VMware = VMWare,
        Xen = 5
    }
}
