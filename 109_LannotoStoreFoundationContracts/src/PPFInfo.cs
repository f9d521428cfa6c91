namespace Lannoto.Store.Foundation.Contracts
{
    public class PPFInfo
    {
        /// <summary>
        /// Sizes are byte counts held as long so large PPFs do not overflow.
        /// </summary>
        public long EffectiveSize;
        public long SizeOnDisk;
        public long FreeSpace;
        public long NumBlocks; // Effective number of blocks in PPF (excl. free space)
    }
}
