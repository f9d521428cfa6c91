using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    /// <summary>
    ///     Signals issues with the inverted index
    /// </summary>
    /// <seealso cref="Lannoto.Common.Error.LannotoError" />
    public class BitIndexException : LannotoError
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="BitIndexException" /> class.
        /// </summary>
        public BitIndexException() : base(Resources.AzureErrorWhileProcessing, typeof(Resources))
        {
        }
    }
}
