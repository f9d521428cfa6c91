namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for the deduplication service's client.
    /// </summary>
    public interface IDedupClientOptions : IOptions, ITermClientOptions
    {
    }
}
