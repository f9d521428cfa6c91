using System;
using System.Threading;

namespace Lannoto.Common.Utils
{
    /// <summary>
    /// Has a single release action which can be triggered either by a call to
    /// IReleasable.Release or by disposing the releasable.
    /// </summary>
    public abstract class Releasable : IReleasable
    {
        /// <summary>
        /// Calling this method releases outstanding resources, if any.
        /// </summary>
        /// <remarks>
        /// If the reference is null then this method will have no effect.
        /// It is thread-safe and can be called multiple times.
        /// All exceptions are captured and logged as a warning.
        /// If you do not want this behaviour then dispose of explicitly instead. 
        /// </remarks>
        public abstract void Release();

        /// <summary>
        /// Disposes of this releasable by calling Release it captures and logs all
        /// resulting exceptions.  If you do not want this behaviour then call Release instead.
        /// </summary>
        public void Dispose()
        {
            // Exceptions from Release are logged here and never leave Dispose. Callers who need
            // the exception call Release directly.
            try
            {
                Release();
            } 
            catch (Exception ex)
            {
                Tracing.Tracer.Warn("Release failed", ex, this);
            }
        }
    }

    /// <summary>
    /// Has a single release action which can be triggered either by a call to
    /// IReleasable.Release or by disposing the releasable.
    /// </summary>
    public class ReleasableAction : Releasable
    {
        /// <summary>
        /// Not readonly, because in run-once mode Release clears it through Interlocked.Exchange.
        /// </summary>
        private Action releaseAction;

        /// <summary>
        /// Specifies whether the the release action will only be invoked once
        /// or whether it can be invoked multiple times.
        /// </summary>
        public readonly bool ReleaseJustOnce;

        /// <summary>
        /// Constructor taking a function that will be invoked when the disposable
        /// is disposed or released.
        /// </summary>
        /// <param name="releaseAction">
        /// Is the action that will be invoked when this object is disposed
        /// </param>
        /// <param name="releaseJustOnce">
        /// Specifies whether the the release action will only be invoked once
        /// or whether it can be invoked multiple times.
        /// </param>
        public ReleasableAction(Action releaseAction, bool releaseJustOnce = false)
        {
            // A null action is accepted and makes every Release a no-op.
            this.releaseAction = releaseAction;
            this.ReleaseJustOnce = releaseJustOnce;
        }

        /// <summary>
        /// Releases this `ReleasableAction` instance by either calling
        /// the action function given in the constructor or by ignoring
        /// the call.
        /// </summary>
        public override void Release()
        {
            // In run-once mode the exchange takes the action and leaves null in a single atomic
            // step. Repeated or concurrent calls therefore invoke it at most once. Otherwise every
            // call invokes it again.
            Action action = ReleaseJustOnce ?
                Interlocked.Exchange(ref releaseAction, null) :
                releaseAction;

            action?.Invoke();
        }
    }
}
