using System;
using System.Collections.Concurrent;

namespace Lannoto.Common.Utils.Progressing
{
    /// <summary>
    /// Forwards the activity progress reports to target selected by activity name.
    /// </summary>
    /// <typeparam name="TActivity">The type of the activity to report on.</typeparam>
    public sealed class ProgressSplitter<TActivity> : IProgress<ActivityProgress<TActivity>>
    {
        /// <summary>
        /// Function to automatically branch reporting tree by activity
        /// </summary>
        private readonly Func<TActivity, IProgress<ActivityProgress<TActivity>>> _listenerFactory;

        /// <summary>
        /// Mapping of activities to the target they are reported to.
        /// </summary>
        private readonly ConcurrentDictionary<TActivity, IProgress<ActivityProgress<TActivity>>> _listeners
            = new ConcurrentDictionary<TActivity, IProgress<ActivityProgress<TActivity>>>();

        /// <summary>
        /// Initializes the progress splitter.
        /// </summary>
        public ProgressSplitter(Func<TActivity, IProgress<ActivityProgress<TActivity>>> listenerFactory)
        {
            // The factory runs at most once per activity in the normal case, but
            // ConcurrentDictionary.GetOrAdd may call it more than once under a race and keep only
            // one result.
            _listenerFactory = listenerFactory ?? throw new ArgumentNullException(nameof(listenerFactory));
        }

        public void Report(ActivityProgress<TActivity> progress)
        {
            // A factory that returns null is cached, so that activity's reports are dropped from
            // then on.
            _listeners
                .GetOrAdd(progress.Activity, _listenerFactory)
                ?.Report(progress);
        }
    }
}
