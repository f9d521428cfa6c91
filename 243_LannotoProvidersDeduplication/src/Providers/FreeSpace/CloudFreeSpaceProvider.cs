namespace Lannoto.Providers.Deduplication.Providers.FreeSpace
{
    using Lannoto.Contracts.Interfaces.FreeSpace;

    /// <summary>
    ///     Represents a "fake" provider that always returns a large number as there is no hard limit on cloud repositories
    /// </summary>
    internal class CloudFreeSpaceProvider : IFreeSpaceProvider
    {
        /// <summary>
        /// Never blocks a backup for lack of space, because long.MaxValue always exceeds any
        /// requested size.
        /// </summary>
        public long GetFreeSpace()
        {
            return long.MaxValue;
        }
    }
}
