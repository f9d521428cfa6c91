namespace Lannoto.Contracts.Data.Services
{
    /// <summary>
    /// Short is 0 and is the default. Custom and Sbl are separate members from the fixed lengths.
    /// </summary>
    public enum ServiceTimeoutType
    {
        Short,
        Medium,
        Long,
        Infinite,
        Custom,
        Sbl,
        OnConnect
    }
}
