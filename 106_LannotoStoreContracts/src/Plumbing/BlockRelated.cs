namespace Lannoto.Store.Contracts.Plumbing
{
    /// <summary>
    /// This class library internal class describes various aspects of the block ground layer and higher implementations.
    /// </summary>
    internal static class BlockRelated
    {
        /// <summary>
        /// This is the length of the evolving block header, and by design will remain constant.
        /// </summary>
        public const int HeaderLength = 64;
    }
}
