/*
 * Fills a tracing property dictionary with a storage summary table and the total duration of a
 * maintenance run. The table has a header row, then one row per included quantity, holding the raw
 * value, a readable byte size and two fractions. The fractions compare the base statistics against
 * themselves and against optional reference statistics.
 */
using System.Collections.Generic;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Utils.Statistics;

namespace Lannoto.Providers.Controllers.Common.Progress
{
    /// <summary>
    /// Works with <see cref="IPPFMaintenanceMetrics"/>. Renders a storage summary with, for each line, the value,
    /// the readable value, the percent of current and the percent of the reference statistics:
    ///		/Carried space
    ///		/Potential capacity
    ///		/Data space
    ///		/Integrity files space
    /// and the total time.
    /// </summary>
    internal class PPFMaintenanceSummaryRendererSlim : Lannoto.Common.Tracing.Formatters.IRenderableAsProperties
    {
        #region Editables

        private readonly IPPFMaintenanceMetrics _baseStatistics;
        private readonly IPPFMaintenanceMetrics _referenceStatistics;

        /// <summary>
        /// The array order sets the row order, and adding a key here adds a row.
        /// </summary>
        private static readonly LongQuantityKey[] IncludeKeys = new[]
			{
				LongQuantityKey.CarriedSpace,
				LongQuantityKey.PotentialCapacity,
				LongQuantityKey.DataSpace,
				LongQuantityKey.IntegrityFilesSpace
			};

        #endregion Editables

        public PPFMaintenanceSummaryRendererSlim(IPPFMaintenanceMetrics baseStatistics, IPPFMaintenanceMetrics referenceStatistics)
		{
			_baseStatistics = baseStatistics;
			_referenceStatistics = referenceStatistics;
		}

		public PPFMaintenanceSummaryRendererSlim(IPPFMaintenanceMetrics baseStatistics)
			: this(baseStatistics, null)
		{

		}

		#region IRenderableAsProperties Members

		public void RenderTo(IDictionary<string, object> props)
		{
            // The header texts must stay in the same order as the four values appended to each row
            // below.
            string headerLine = new ReadableStatisticStringBuilder()
				.Append("Value")
				.Append("Readable value")
				.Append("Percent of current")
				.Append("Percent of all").ToString();

            var summaryDictionary = new Dictionary<string, object>
            {
                { "Statistic", headerLine }
            };

            foreach (var key in IncludeKeys)
			{
                // With the one-argument constructor the reference is null, so the last column gets
                // a null denominator.
                string valueLine = new ReadableStatisticStringBuilder()
                    .Append(_baseStatistics[key])
                    .AppendBytes(_baseStatistics[key])
                    .AppendFraction(_baseStatistics[key], _baseStatistics[key])
                    .AppendFraction(_baseStatistics[key], _referenceStatistics?[key]).ToString();

                // The row is keyed by the enum name, so each key in IncludeKeys must be unique or
                // Add throws.
                summaryDictionary.Add(key.ToString(), valueLine);
			}
            props["Storage summary"] = summaryDictionary;
            // The total time comes from the base statistics only.
            props["Total time"] = _baseStatistics.TotalDuration;
		}

		#endregion
	}
}
