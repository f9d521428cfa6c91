namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// An abstraction for managing sessions
    /// </summary>
    public interface ISession
    {
        /// <summary>
        /// Context shared by all steps of one session, whatever its type.
        /// </summary>
        SessionContext SessionContext { get; }
    }
}
