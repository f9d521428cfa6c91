using System;

namespace Lannoto.Common.Utils.Progressing
{
    /// <summary>
    /// Removes the timing information from a timed progress and forwards it.
    /// </summary>
    /// <typeparam name="TActivity">The type of the activity to report on.</typeparam>
    public sealed class TimelessAdapter<TActivity> : IProgress<TimedProgress<TActivity>>
    {
        private readonly IProgress<ActivityProgress<TActivity>> _progressListener;

        public TimelessAdapter(IProgress<ActivityProgress<TActivity>> progressListener)
        {
            _progressListener = progressListener ?? throw new ArgumentNullException(nameof(progressListener));
        }

        public void Report(TimedProgress<TActivity> value)
        {
            // The implicit conversion passes only LastProgress, dropping start, end and limit.
            _progressListener.Report(value);
        }
    }
}
