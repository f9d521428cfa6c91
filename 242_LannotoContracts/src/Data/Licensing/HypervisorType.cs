namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Mixed covers environments that use both HyperV and VMWare.
    /// </summary>
    public enum HypervisorType
    {
        Unknown,
        HyperV,
        VMWare,
        Mixed,
        // Appended for the licensing provider (210), which names them.
        VMware = VMWare,
        Xen = 4
    }
}
