using System;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Thrown when a file belongs to a category that is no longer stored.
    /// </summary>
    public class StoreFileLegacyException : Exception
    {
        public StoreFileLegacyException(string message)
            : base(message)
        {
        }

        public StoreFileLegacyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
