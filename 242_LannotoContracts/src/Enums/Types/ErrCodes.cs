namespace Lannoto.Contracts.Enums.Types
{
    /// <summary>
    /// Error codes thrown as their names; the name is the key the message is looked up by.
    /// </summary>
    public enum ErrCodes
    {
        /// <summary>
        /// Changes were to be saved through a read-only config context or unit of work.
        /// </summary>
        ALTERR_CONFIGCONTEXT_001
    }
}
