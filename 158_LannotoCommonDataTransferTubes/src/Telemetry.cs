/*
 * Collects nested timings of tube work and renders them as a table. Metrics form a tree under a
 * root: a thread-static current metric records what is being timed on each thread, so a metric
 * started while another is active becomes its child. Each TrackedMetric starts a pooled stopwatch
 * and, on Dispose, stops it and restores the previous current metric, so disposals must happen in
 * reverse order on the same thread. Totals are computed lazily from the stopwatches and cached.
 * Rendering merges equal metrics, subtracts child time to get each row's own time, and scales own
 * time so the rows add up to the root's total.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public class Telemetry : IRenderable
    {
        public enum Purposes
        {
            Root,
            Fetch,
            Process,
            Put,
            Save
        }

        private readonly Metric root = new Metric(Purposes.Root, "Root", "Root", 1);

        /// <summary>
        /// Current metric per thread, shared by all Telemetry instances because the field is
        /// static; it is null until a TrackedMetric is created on that thread.
        /// </summary>
        [ThreadStatic]
        private static Metric threadMetric;

        public TrackedMetric GetRootMetric()
        {
            return new TrackedMetric(root);
        }

        public TimeSpan TotalDuration
        {
            get { return root.TotalDuration; }
        }

        /// <summary>
        /// Registers the metric under the thread's current metric, or under the root when none is
        /// active, and starts timing it; the caller must dispose the result to stop the clock.
        /// </summary>
        public TrackedMetric GetOrCreateMetric(Metric metric)
        {
            var m = threadMetric ?? root;
            return m.GetOrCreateValue(metric);
        }

        public void RenderTo(IndentedTextWriter writer)
        {
            // Merges equal metrics from different branches of the tree; grouping uses Equals,
            // which compares Purpose, Id and Filename but not ConcurrencyLevel.
            var g = root.Flatten()
                .Where(m => m.Purpose != Purposes.Root)
                .GroupBy(m => new Metric(m.Purpose, m.Id, m.Filename, m.ConcurrencyLevel), (key, group) =>
                {
                    var metrics = group as Metric[] ?? group.ToArray();
                    // A single match is returned as is, so its children are kept and its OwnTicks
                    // still subtracts child time.
                    if (metrics.Length == 1)
                        return metrics[0];

                    // The fresh key would otherwise compute its totals lazily from its own empty
                    // stopwatch pool, so both are zeroed before summing. For example, rows with
                    // own ticks 30 and 20 merge into one row with 50.
                    key.TotalTicks = 0;
                    key.OwnTicks = 0;
                    foreach (var item in metrics)
                    {
                        key.TotalTicks += item.TotalTicks;
                        key.OwnTicks += item.OwnTicks;
                    }

                    return key;
                })
                .OrderByDescending(m => m.OwnTicks);

            // Sum of own time over all rows; Format scales each row by the root total divided by
            // this sum, so the rows together match the root's elapsed time.
            var totalOwnTicks = (from m in g select m.OwnTicks).Sum();


            writer.WriteLine(
                "\t  Relative     %      Total Purpose Operation                                     T File");
            writer.WriteLine(
                "\t{0,10} {1,5:P0} ---------- ------- --------------------------------------------- - ------------------------------------------",
                StringUtilities.FormatTicksAsHumanReadable(root.TotalTicks), 1);

            foreach (var item in g)
            {
                item.Format(writer, totalOwnTicks, root.TotalTicks);
            }

            writer.WriteLine("Scaling factor: {0:N3}", (root.TotalTicks + totalOwnTicks / 2.0) / totalOwnTicks);
        }

        public class TrackedMetric : IDisposable
        {
            private Stopwatch watch;
            private readonly Metric metric;
            private readonly Metric prevThreadMetric;

            public TrackedMetric(Metric metric)
            {
                this.metric = metric;
                // Keeps the caller's current metric so Dispose can restore it; until then, this
                // metric is the parent of any metric created on this thread.
                this.prevThreadMetric = Telemetry.threadMetric;
                Telemetry.threadMetric = this.metric;
                watch = this.metric.GetWatch();
                watch.Start();
            }

            public void Dispose()
            {
                if (watch != null)
                {
                    watch.Stop();
                    metric.ReleaseWatch(watch);
                    Telemetry.threadMetric = prevThreadMetric;
                    watch = null;
                }
            }
        }

        public class Metric
        {
            public readonly Purposes Purpose;
            public readonly string Id;
            public readonly string Filename;
            public readonly int ConcurrencyLevel;
            private readonly int hashCode;

            /// <summary>
            /// Each TrackedMetric takes its own stopwatch from this pool, so overlapping timings of
            /// one metric on several threads use separate clocks; TotalTicks sums ElapsedTicks over
            /// the pool.
            /// </summary>
            private readonly Pool<Stopwatch> watches =
                new Pool<Stopwatch>(() => new Stopwatch(), null, 0);

            private Dictionary<Metric, Metric> children;
            /// <summary>
            /// -1 means not yet computed; once computed, the value is cached and later stopwatch
            /// time is not picked up.
            /// </summary>
            private long totalTicks = -1;
            private long ownTicks = -1;

            public Metric(Purposes purpose, string id, string filename, int concurrencyLevel)
            {
                Purpose = purpose;
                Id = id;
                ConcurrencyLevel = concurrencyLevel;

                int fileHashCode;
                if (filename == null)
                {
                    Filename = string.Empty;
                    fileHashCode = 0;
                }
                else
                {
                    Filename = System.IO.Path.GetFileName(filename);
                    fileHashCode = Filename.GetHashCode();
                }

                // Purpose goes into the high bits, the file-name hash is rotated left by 13 bits,
                // and the Id hash is XORed in; a null file name or Id adds 0.
                hashCode = ((int) Purpose << 17) ^ ((fileHashCode << 13) | ((fileHashCode >> 19) & ((1 << 13) - 1))) ^
                           (Id != null ? Id.GetHashCode() : 0);
            }

            public override bool Equals(object obj)
            {
                if (this == obj)
                    return true;
                var m = obj as Metric;
                if (m == null)
                    return false;
                return Purpose == m.Purpose && Id == m.Id && Filename == m.Filename;
            }

            public override int GetHashCode()
            {
                return hashCode;
            }

            public override string ToString()
            {
                return string.Format("Purpose: {0}, Id: {1}, Filename: {2}", Purpose, Id, Filename);
            }


            public TrackedMetric GetOrCreateValue(Metric key)
            {
                // Locks the parent so threads adding children at the same time do not corrupt the
                // dictionary; the first of several equal keys is stored and later ones resolve to
                // it, so their time builds up on one node.
                lock (this)
                {
                    Metric m;
                    if (children == null)
                    {
                        children =
                            new Dictionary<Metric, Metric> {{key, key}};
                        m = key;
                    }
                    else
                    {
                        if (!children.TryGetValue(key, out m))
                        {
                            children.Add(key, key);
                            m = key;
                        }
                    }

                    return new TrackedMetric(m);
                }
            }

            public Stopwatch GetWatch()
            {
                return watches.ObtainItem();
            }

            public void ReleaseWatch(Stopwatch watch)
            {
                watches.ReleaseItem(watch);
            }


            public long TotalTicks
            {
                get
                {
                    if (totalTicks < 0)
                    {
                        if (watches == null)
                        {
                            totalTicks = 0;
                        }
                        else
                        {
                            // Converts Stopwatch ticks to TimeSpan ticks and divides by the
                            // concurrency level; for example, 4 threads each timing 10 s at level
                            // 4 give 10 s.
                            totalTicks = watches.Sum(w => w.ElapsedTicks).StopwatchTicksToTimeSpanTicks() /
                                         ConcurrencyLevel;
                        }
                    }

                    return totalTicks;
                }
                set { totalTicks = value; }
            }

            public TimeSpan TotalDuration
            {
                get { return new TimeSpan(TotalTicks); }
            }

            public long OwnTicks
            {
                get
                {
                    if (ownTicks < 0)
                    {
                        // Own time is the total minus the totals of the direct children; for
                        // example, a total of 100 with children of 30 and 20 gives 50.
                        ownTicks = TotalTicks;

                        if (children != null)
                        {
                            ownTicks -= children.Keys.Sum(c => c.TotalTicks);
                        }
                    }

                    return ownTicks;
                }
                set { ownTicks = value; }
            }

            public IEnumerable<Metric> Flatten()
            {
                yield return this;
                if (children != null)
                {
                    foreach (var item in children.Keys)
                    {
                        foreach (var item2 in item.Flatten())
                        {
                            yield return item2;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns value × oldUnits / newUnits rounded to nearest, so Scale(30, 100, 60) gives
            /// (3000 + 30) / 60 = 50. On overflow it divides first in double arithmetic, and if
            /// that also overflows it returns long.MaxValue; a newUnits of zero throws
            /// DivideByZeroException.
            /// </summary>
            public static long Scale(long value, long oldUnits, long newUnits)
            {
                try
                {
                    return
                        checked(value * oldUnits + newUnits/2)/newUnits;
                }
                catch (OverflowException)
                {
                    try
                    {
                        return
                            checked((long) ((((double) value)/((double) newUnits))*oldUnits));
                    }
                    catch (OverflowException)
                    {
                        return
                            long.MaxValue;
                    }
                }
            }

            public void Format(IndentedTextWriter writer, long totalOwnTicks, long actualTotalTicks)
            {
                // Own time is stretched by the root total over the summed own time, and the
                // percentage is that value's share of the root total.
                var scaledValue = Scale(OwnTicks, actualTotalTicks, totalOwnTicks);

                writer.WriteLine("\t{0,10} {1,5:P0} {2,10} {3,-7} {4,-45} {5} {6}",
                    StringUtilities.FormatTicksAsHumanReadable(scaledValue),
                    ((double) scaledValue)/actualTotalTicks,
                    StringUtilities.FormatTicksAsHumanReadable(TotalTicks),
                    Purpose,
                    Id, ConcurrencyLevel, Filename);
            }

            public void FormatIndented(IndentedTextWriter writer, long totalOwnTicks, long actualTotalTicks,
                int index = 1, string outline = null)
            {
                // The top call (index 1, no outline) gets an empty label; its children are
                // numbered 1, 2 and so on, and deeper levels append to the label, as in 1.2.
                outline = index == 1 && outline == null
                    ? string.Empty
                    : outline == string.Empty ? index.ToString() : outline + "." + index.ToString();

                var scaledValue = Scale(OwnTicks, actualTotalTicks, totalOwnTicks);

                writer.WriteLine("\t{0,-20} {1,10} {2,5:P0} {3,10} {4,-7} {5,-45} {6} {7}",
                    outline,
                    StringUtilities.FormatTicksAsHumanReadable(scaledValue),
                    ((double) scaledValue)/actualTotalTicks,
                    StringUtilities.FormatTicksAsHumanReadable(TotalTicks),
                    Purpose,
                    Id, ConcurrencyLevel, Filename);
                if (children != null)
                {
                    var i = 1;
                    // Prints children in descending order of own time, each numbered by its
                    // position.
                    foreach (var item in children.Keys.OrderByDescending(m => m.OwnTicks))
                    {
                        item.FormatIndented(writer, totalOwnTicks, actualTotalTicks, i, outline);
                        i++;
                    }
                }
            }
        }
    }
}
