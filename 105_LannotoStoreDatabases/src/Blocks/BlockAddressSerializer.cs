/*
 * Converts BlockAddress values to and from MessagePack bytes, the form UnusedBlocksDatabase keeps
 * in its BlockAddress column.
 */
namespace Lannoto.Store.Databases.Blocks {
	using Lannoto.Store.Contracts.Blocks;
	using MessagePack;
	public static class BlockAddressSerializer {
		public static BlockAddress Deserialize(byte[] src) {
			return MessagePackSerializer.Deserialize<BlockAddress>(src);
		}
		public static byte[] Serialize(BlockAddress address) {
			return MessagePackSerializer.Serialize<BlockAddress>(address);
		}
	}
}
