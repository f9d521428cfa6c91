using System;
namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Exception thrown when a filesystem operation is not allowed to be executed according to the file immutability policy
    /// </summary>
    public class StoreFileOperationNotAllowedException : Exception
    {
        /// <summary>
        /// Exposed as a field so catch filters can branch on the cause; the same reason is also
        /// embedded in the message text.
        /// </summary>
        public readonly OpertionNotAllowedReason Reason;

        public StoreFileOperationNotAllowedException(OpertionNotAllowedReason reason, Exception innerException)
            : base($"The file operation is not allowed. Reason: {reason}", innerException)
        {
            Reason = reason;
        }
    }
}
