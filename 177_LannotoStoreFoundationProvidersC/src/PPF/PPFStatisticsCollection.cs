/*
 * Maps PPF ids to statistics in a concurrent dictionary and merges collections by cloning each
 * entry into a target collection.
 */
using System.Collections.Concurrent;
using MessagePack;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	[MessagePackObject]
	public class PPFStatisticsCollection
	{
		[Key(0)]
		public readonly ConcurrentDictionary<int, IPPFStatistics> Statistics = new ConcurrentDictionary<int, IPPFStatistics>();

		public PPFStatisticsCollection Aggregate(PPFStatisticsCollection other)
		{
			var result = new PPFStatisticsCollection();
			result.AggregateFrom(this);
			result.AggregateFrom(other);
			return result;
		}

		public void AggregateFrom(PPFStatisticsCollection other)
		{
			foreach (var deltaStatistics in other.Statistics)
			{
				var clonedStatistics = deltaStatistics.Value.Clone();
				// Replaces rather than sums: for an id in both collections, the later
				// AggregateFrom call wins, so Aggregate gives other priority over this.
				Statistics.AddOrUpdate(deltaStatistics.Key, clonedStatistics, (ppfId, oldStats) => clonedStatistics);
			}
		}
	}
}
