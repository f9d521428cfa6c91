namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for the locking service's client.
    /// </summary>
    public interface ILockingClientOptions : IOptions, ITermClientOptions
    {
    }
}
