/*
 * Reads and writes a whole PPFStatisticsCollection as MessagePack, and no entry is clamped on
 * either path.
 */
using System.IO;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	public static class PPFStatisticsCollectionSerializer
	{
		public static PPFStatisticsCollection Deserialize(Stream src)
		{
			return MessagePackSerializer.Deserialize<PPFStatisticsCollection>(src);
		}

		public static void Serialize(PPFStatisticsCollection collection, Stream dst)
		{
			MessagePackSerializer.Serialize(collection, dst);
		}
	}
}
