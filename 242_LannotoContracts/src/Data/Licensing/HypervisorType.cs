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
        Mixed
    }
}
