/*
 * Holds a PPF id together with its cloud statistics and reads or writes the pair as MessagePack.
 * Both paths pass the statistics through Regulate, which clamps negative size or block count to
 * zero.
 */
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Utils;
using MessagePack;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	[MessagePackObject]
	public class CloudPPFMetadata : IRenderableAsProperties
	{
		[Key(0)]
		public int PPFId;

		[Key(1)]
		public CloudPPFStatistics Statistics;

		public CloudPPFMetadata(int ppfId, CloudPPFStatistics statistics)
		{
			PPFId = ppfId;
			Statistics = statistics;
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(PPFId)] = PPFId;
			props[nameof(Statistics)] = Statistics;
		}
	}

	public static class CloudPPFMetadataSerializer
	{
		public static CloudPPFMetadata Deserialize(Stream src)
		{
			var metadata = Lannoto.Store.Utils.MessagePackSerializer.Deserialize<CloudPPFMetadata>(src);
			// Runs right after reading, so callers never receive negative counts from the stream.
			metadata.Statistics.Regulate(metadata.PPFId);
			return metadata;
		}

		public static void Serialize(CloudPPFMetadata stats, Stream dst)
		{
			// This changes the caller's object before it is written, so the clamped values also
			// stay in memory.
			stats.Statistics.Regulate(stats.PPFId);
			Lannoto.Store.Utils.MessagePackSerializer.Serialize(stats, dst);
		}
	}
}
