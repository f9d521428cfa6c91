
namespace Lannoto.Store.Foundation.Providers.Common.Timestamping
{
    public enum TimestampedFileStatus
    {
        // Fallback status for default(). This will never be 
        // returned from any of our components
        Unknown,

        /// <summary>
        /// Unknown stays first so that default() never yields a real status.
        /// </summary>
        MoreRecentTimestampExists,
        NotFound
    }
}
