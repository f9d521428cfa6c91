using System;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Thrown when a file changed at the backup location since it was read and must be read again.
    /// </summary>
    public class StoreFileResyncException : Exception
    {
        public StoreFileResyncException(string message)
            : base(message)
        {
        }

        public StoreFileResyncException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
