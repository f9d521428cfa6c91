/*
 * Turns PPF maintenance metrics into nested property dictionaries for display. RenderTo adds a
 * storage summary of byte quantities and one table per timing group. Each row gives the raw value,
 * a readable form, its share of the current total and its share of an optional reference.
 * Reference metrics and a reference operation time are both optional; when absent, the last column
 * gets a null reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Utils.Statistics;

namespace Lannoto.Store.Ground.Providers.Retention.Statistics;

internal class PPFMaintenanceStatisticsRenderer : IRenderableAsProperties
{

    public PPFMaintenanceStatisticsRenderer(
        IPPFMaintenanceMetrics baseStatistics,
        IPPFMaintenanceMetrics referenceStatistics,
        TimeSpan? referenceOperationTime)
    {
        _baseStatistics = baseStatistics;
        _referenceStatistics = referenceStatistics;
        _referenceOperationTime = referenceOperationTime;
    }

    public PPFMaintenanceStatisticsRenderer(IPPFMaintenanceMetrics baseStatistics,
        TimeSpan referenceOperationTime)
        : this(baseStatistics, null, referenceOperationTime)
    { }

    public PPFMaintenanceStatisticsRenderer(IPPFMaintenanceMetrics baseStatistics)
        : this(baseStatistics, null, null)
    { }

    public void RenderTo(IDictionary<string, object> props)
    {
        var headerStatisticStatement =
            new ReadableStatisticStringBuilder()
                .Append("Value")
                .Append("Readable value")
                .Append("Percent of current")
                .Append("Percent of all")
                .ToString();

        var storageSummaryProperties = new Dictionary<string, object> { ["Statistic"] = headerStatisticStatement };

        // Reads the first eight LongQuantityKey values by casting 0 to 7. The third column divides
        // each value by itself.
        for (var i = 0; i < 8; ++i)
        {
            var quantityKey = (LongQuantityKey)i;
            var value = _baseStatistics[quantityKey];
            storageSummaryProperties[quantityKey.ToString()] =
                new ReadableStatisticStringBuilder()
                    .Append(value)
                    .AppendBytes(value)
                    .AppendFraction(value, value)
                    .AppendFraction(value, _referenceStatistics?[quantityKey])
                    .ToString();
        }

        props["Storage summary"] = storageSummaryProperties;

        foreach (var timingGroup in _baseStatistics.TimingGroups)
        {
            // Members absent from Timings count as zero, so members of 3 s and 5 s sum to 8 s.
            var knownTotalDuration =
                timingGroup.MemberKeys
                    .Select(member =>
                        _baseStatistics.Timings.TryGetValue(member, out var v) ? v : TimeSpan.Zero)
                    .Aggregate(TimeSpan.Zero, (sum, value) => sum + value);

            // A recorded total overrides the member sum. With members summing to 8 s and a total
            // of 10 s, the discrepancy is 2 s and every share is taken against 10 s. Without a
            // total key, the discrepancy is zero.
            var effectiveDuration =
                (timingGroup.TotalKey != null &&
                 _baseStatistics.Timings.TryGetValue(timingGroup.TotalKey.Value, out var total))
                    ? total
                    : knownTotalDuration;

            var discrepancyDuration = effectiveDuration - knownTotalDuration;

            // Member rows come after the header row and follow the enumeration order of Timings,
            // not of MemberKeys.
            var result = new Dictionary<string, object> { ["Statistic"] = headerStatisticStatement }.Concat(
                    _baseStatistics.Timings
                        .Where(kvp => timingGroup.MemberKeys.Contains(kvp.Key))
                        .Select(kvp => new KeyValuePair<string, object>(kvp.Key.ToString(),
                            new ReadableStatisticStringBuilder()
                                .Append(kvp.Value)
                                .AppendReadable(kvp.Value)
                                .AppendFraction(kvp.Value, effectiveDuration)
                                .AppendFraction(kvp.Value, _referenceOperationTime)
                                .ToString())));

            // Shown only when nonzero. This includes a negative value when the recorded total is
            // below the member sum.
            if (discrepancyDuration != TimeSpan.Zero)
            {
                result = result.Concat(
                [
                    new KeyValuePair<string, object>(
                        timingGroup.DiscrepancyLabel,
                        new ReadableStatisticStringBuilder()
                            .Append(discrepancyDuration)
                            .AppendReadable(discrepancyDuration)
                            .AppendFraction(discrepancyDuration, effectiveDuration)
                            .AppendFraction(discrepancyDuration, _referenceOperationTime)
                            .ToString())
                ]);
            }

            result = result.Concat(
            [
                new KeyValuePair<string, object>(
                    timingGroup.TotalLabel,
                    new ReadableStatisticStringBuilder()
                        .Append(effectiveDuration)
                        .AppendReadable(effectiveDuration)
                        .AppendFraction(effectiveDuration, effectiveDuration)
                        .AppendFraction(effectiveDuration, _referenceOperationTime)
                        .ToString())
            ]);

            // ToDictionary throws ArgumentException if a member name, the discrepancy label, the
            // total label or "Statistic" repeat. An existing entry under the group label is
            // replaced.
            props[timingGroup.GroupLabel] = result.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
    }

    private readonly IPPFMaintenanceMetrics _baseStatistics;

    /// <summary>
    /// Null unless given to the first constructor; the last storage-summary column then gets a null
    /// reference.
    /// </summary>
    private readonly IPPFMaintenanceMetrics _referenceStatistics;

    /// <summary>
    /// Null when the single-argument constructor is used.
    /// </summary>
    private readonly TimeSpan? _referenceOperationTime;
}
