using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Measurements;

namespace Lannoto.Store.Tubes
{
    /// <summary>
    /// Traces metrics as a table: one row per metric, its key and then its display values, each
    /// column padded to its widest cell.
    /// </summary>
    public class TableFormatter
    {
        public void Trace(TraceLevel level, string message, MetricCollection metrics, object caller)
        {
            if (!Tracer.IsEnabledFor(level))
            {
                return;
            }

            var rows = metrics
                .Select(metric => new[] { metric.Key?.ToString() ?? "" }.Concat(metric.GetDisplayValues(metrics)).ToList())
                .ToList();
            var widths = new List<int>();
            foreach (var row in rows)
            {
                for (int column = 0; column < row.Count; column++)
                {
                    if (column == widths.Count)
                    {
                        widths.Add(0);
                    }
                    widths[column] = Math.Max(widths[column], row[column].Length);
                }
            }

            var lines = rows.Select(row => string.Join("  ", row.Select((cell, column) => cell.PadRight(widths[column]))).TrimEnd());
            Tracer.Trace(level, message + Environment.NewLine + string.Join(Environment.NewLine, lines), caller);
        }
    }
}
