using System;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Thrown when a file is missing from the backup location.
    /// </summary>
    public class StoreFileNotFoundException : Exception
    {
        public StoreFileNotFoundException(string message)
            : base(message)
        {
        }

        public StoreFileNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
