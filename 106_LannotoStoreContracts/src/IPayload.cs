namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Marks what a stored file or record carries: an entity, an id or nothing.
    /// </summary>
    public interface IPayload
    {
    }
}
