/*
 * Cloud PPF statistics made of a size and a block count, serialized as MessagePack. Other
 * instances can be added into one, it can be copied, negative values can be clamped to zero with a
 * warning trace, and it renders as properties for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using MessagePack;
using System.Threading;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	[MessagePackObject]
	public class CloudPPFStatistics : IPPFStatistics, IRenderableAsProperties
	{
		[Key(0)]
		public long Size;

		[Key(1)]
		public long BlockCount;

		public CloudPPFStatistics(long size, long blockCount)
		{
			Size = size;
			BlockCount = blockCount;
		}

		public void AggregateFrom(IPPFStatistics other)
		{
			// Throws InvalidCastException unless other is a CloudPPFStatistics; Interlocked.Add
			// keeps concurrent additions into this instance from losing updates.
			var otherCloudStats = (CloudPPFStatistics)other;
			Interlocked.Add(ref Size, otherCloudStats.Size);
			Interlocked.Add(ref BlockCount, otherCloudStats.BlockCount);
		}

		public IPPFStatistics Clone()
		{
			return new CloudPPFStatistics(Size, BlockCount);
		}

		public void Regulate(int ppfId)
		{
			// Example: Size -5 and BlockCount 3 become Size 0 and BlockCount 3, and the warning
			// carries both snapshots.
			if (Size < 0L || BlockCount < 0L)
			{
				var irregularStatistics = new Dictionary<string, object>();
				RenderTo(irregularStatistics);

				if (Size < 0L)
				{
					Size = 0L;
				}
				if (BlockCount < 0L)
				{
					BlockCount = 0L;
				}

				var regulatedStatistics = new Dictionary<string, object>();
				RenderTo(regulatedStatistics);

				Tracer.Warn($"Fixing PPF {ppfId} statistics", new Dictionary<string,object>
				{
					["Irregular"] = irregularStatistics,
					["Regulated"] = regulatedStatistics,
				});
			}
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props[nameof(Size)] = Size;
			props[nameof(BlockCount)] = BlockCount;
		}
	}
}
