/*
 * An error whose message text is looked up by key in the foundation providers' Resources and
 * filled with the arguments; the constants below are the keys this code defines.
 */
using System;
using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// The key names a string in the foundation providers' Resources, and the arguments fill that
    /// message.
    /// </summary>
    public class StoreFoundationException : LannotoError
    {
        /// <summary>
        /// nameof makes each key equal to its own name, so the resource entry must have exactly
        /// that name.
        /// </summary>
        public const string CannotAccessToLinkMergedPath = nameof(CannotAccessToLinkMergedPath);
        public const string CannotWriteToLinkMerged = nameof(CannotWriteToLinkMerged);
        public const string FileIsCorrupted = nameof(FileIsCorrupted);
        public const string LinkSoloDecompressionFailed = nameof(LinkSoloDecompressionFailed);
        public const string ErrorOpeningPPF = nameof(ErrorOpeningPPF);

        public StoreFoundationException(string key, params string[] arguments)
            : base(key, typeof(Resources), arguments)
        {
        }

        /// <summary>
        /// Performs the same lookup and also keeps the exception that caused it.
        /// </summary>
        public StoreFoundationException(string key, Exception innerException, params string[] arguments)
            : base(key, typeof(Resources), innerException, arguments)
        {
        }
    }
}
