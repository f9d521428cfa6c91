using Lannoto.Store.Contracts.Blocks;
using MessagePack;

namespace Lannoto.Store.Services.Server.Deduplication
{
    /// <summary>
    /// One stored block entry serialized with MessagePack; the numeric keys define the persisted
    /// layout and must not be renumbered.
    /// </summary>
    [MessagePackObject]
    public class TrackedBlock
    {
        /// <summary>
        /// Hold the block address
        /// </summary>
        [Key(0)]
        public BlockAddress Address;

        /// <summary>
        /// Hold the reference cout
        /// </summary>
        [Key(1)]
        public byte ReferenceCount;

        /// <summary>
        /// Hold the age of the block last reference
        /// </summary>
        [Key(2)]
        public byte Age;

        /// <summary>
        /// Hold the PPF unique id
        /// </summary>
        [Key(3)]
        public int PPFId;

        [Key(4)]
        public bool SanityChecked;
    }
}
