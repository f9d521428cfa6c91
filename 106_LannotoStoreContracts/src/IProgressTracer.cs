using System;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// IProgressTracer interface. Exposes functionality for tracking progress of operations
    /// </summary>
    public interface IProgressTracer
    {
        /// <summary>
        /// Settable so the operation can report its own progress; the tracer only reads and logs
        /// it.
        /// </summary>
        double CurrentProgress { get; set; }

        /// <summary>
        /// Stops the timer for the progress.
        /// </summary>
        TimeSpan StopProgress();

        /// <summary>
        /// TraceProgress logs the operation progress in short intervals and displays the progress levels of the operation.
        /// </summary>
        TimeSpan TraceProgress();
    }
}
