using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    /// <summary>
    ///     Signals that a checksum is missing from a item that was supposed to have it
    /// </summary>
    /// <seealso cref="Lannoto.Common.Error.LannotoError" />
    public class ChecksumMissingException : LannotoError
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ChecksumMissingException" /> class.
        /// </summary>
        public ChecksumMissingException() : base(Resources.AzureErrorWhileProcessing, typeof(Resources))
        {
        }
    }
}
