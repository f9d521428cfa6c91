/*
 * Holds maintenance metrics for one PPF: a fixed set of long quantities indexed by LongQuantityKey
 * and timings keyed by MaintenanceMetricKey. Quantities are combined with saturating addition, so
 * merged totals clamp at the long range instead of wrapping. Aggregate returns a new instance
 * combining two metrics without altering either input's quantities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Ground.Providers.Retention.Statistics
{
    internal partial class PPFMaintenanceMetrics : IPPFMaintenanceMetrics, IRenderableAsProperties
    {
	    /// <summary>
	    /// One slot per LongQuantityKey value; the indexer casts the key straight to an array
	    /// index, so key values must lie in 0..7.
	    /// </summary>
	    private long[] longQuantities = new long[8];
	    public Dictionary<MaintenanceMetricKey, TimeSpan> Timings { get; } = new Dictionary<MaintenanceMetricKey, TimeSpan>();

	    public long this[LongQuantityKey key]
	    {
		    get => longQuantities[(int)key];
		    // SafeAdd with y of 0 cannot overflow, so this only clamps the value: anything below
		    // -1 is stored as -1, e.g. setting -5 stores -1.
		    set => longQuantities[(int)key] = SafeAdd(value, 0, -1);
	    }

	    /// <summary>
	    /// Only timings whose keys belong to the first timing group count toward this total.
	    /// </summary>
	    public TimeSpan TotalDuration => Timings
		    .Where(kvp => TimingGroups.First()
			    .MemberKeys.Contains(kvp.Key))
		    .Aggregate(TimeSpan.Zero, (sum, value) => sum + value.Value);

	    public void RecordTiming(MaintenanceMetricKey key, TimeSpan value) => Timings.AddOrUpdate(key, value, (_, oldValue) => oldValue + value);

	    public IPPFMaintenanceMetrics Aggregate(IPPFMaintenanceMetrics other)
	    {
		    var result = new PPFMaintenanceMetrics();
		    result.AggregateFrom(this);
		    result.AggregateFrom(other);
		    return result;
	    }

	    private void AggregateFrom(IPPFMaintenanceMetrics other)
	    {
		    for (var i = 0; i < longQuantities.Length; i++)
		    {
			    longQuantities[i] = SafeAdd(longQuantities[i], other[(LongQuantityKey)i], long.MinValue);
		    }

		    foreach (var timing in other.Timings)
		    {
			    RecordTiming(timing.Key, timing.Value);
		    }
	    }

	    private static long SafeAdd(long x, long y, long minBoundary = long.MinValue, long maxBoundary = long.MaxValue)
	    {
		    long result;
		    // Operands of opposite sign cannot overflow, so they are added directly, while
		    // same-sign operands are checked for headroom first; for example, long.MaxValue - 1
		    // plus 5 yields long.MaxValue.
		    if (x < 0 && y >= 0 || x >= 0 && y < 0)
		    {
			    result = x + y;
		    }
		    else if (x < 0)
		    {
			    result = (y < long.MinValue - x) ? long.MinValue : x + y;
		    }
		    else
		    {
			    result = (y > long.MaxValue - x) ? long.MaxValue : x + y;
		    }

		    result = Math.Max(result, minBoundary);
		    result = Math.Min(result, maxBoundary);
		    return result;
	    }

	    public void RenderTo(IDictionary<string, object> props)
	    {
		    var renderer = new PPFMaintenanceStatisticsRenderer(this);
		    renderer.RenderTo(props);
	    }
    }
}
