namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Options for the operation service's client.
    /// </summary>
    public interface IOperationClientOptions : IOptions, ITermClientOptions
    {
    }
}
