using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Progressing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Providers.CoreStuff
{

    public static class CoreUtil
    {
        /// <summary>
        /// Runs every non-null action even if earlier ones throw, then either traces the failures
        /// or rethrows them.
        /// </summary>
        public static void PerformMandatoryActions(this IEnumerable<Action> actions, bool swallow = false)
        {
            if (actions != null)
            {
                List<ExceptionDispatchInfo> edis = null;
                foreach (var action in actions)
                {
                    if (action != null)
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            if (edis == null)
                            {
                                edis = new List<ExceptionDispatchInfo>();
                            }
                            edis.Add(ExceptionDispatchInfo.Capture(ex));
                        }
                    }
                }
                if (edis != null)
                {
                    if (swallow)
                    {
                        // When swallowing, failures are only traced and the caller never sees
                        // them.
                        Tracer.Warn("One or more mandatory actions failed", edis.Select(edi => edi.SourceException), typeof(CoreUtil), nameof(PerformMandatoryActions));
                    }
                    else
                    {
                        if (edis.Count == 1)
                        {
                            // A single failure is rethrown with its original stack trace instead
                            // of being wrapped.
                            edis[0].Throw();
                        }
                        else
                        {
                            throw new AggregateException(edis.Select(edi => edi.SourceException));
                        }
                    }
                }
            }
        }

        public static void PerformMandatoryActions(params Action[] actions) => PerformMandatoryActions(actions, false);
        public static void PerformMandatoryActions(bool swallow, params Action[] actions) => PerformMandatoryActions(actions, swallow);
        /// <summary>
        /// Each delegate in a multicast chain runs separately, so one failing handler does not stop
        /// the rest.
        /// </summary>
        public static void PerformMandatoryMulticastAction(Action action, bool swallow) => PerformMandatoryActions(action?.GetInvocationList().Cast<Action>(), swallow);
        public static void PerformMandatoryMulticastAction<T>(Action<T> action, T arg, bool swallow) => PerformMandatoryActions(action?.GetInvocationList().Where(delegate_ => delegate_ != null).Cast<Action<T>>()
            .Select(act => (Action)(() => act(arg))), swallow);

        /// <summary>
        /// Copies all data from one stream to another, while reporting progress.
        /// </summary>
        /// <typeparam name="TActivity">Type of the activity object that accompanies progress object</typeparam>
        /// <param name="sourceStream">Source stream from which to read till EOF</param>
        /// <param name="targetStream">Target stream to which to write</param>
        /// <param name="sourceStreamSize">Expected size of the source stream, used as the progress total. Zero if unknown.</param>
        /// <param name="activity">Custom object to pass along to progress</param>
        /// <param name="progress">Progress object to return progress with</param>
        /// <param name="cancellation">Cancellation for cutting this operation short</param>
        /// <param name="bufferSize">Size of I/O buffers, in bytes</param>
        /// <returns>How many bytes were copied</returns>
        public static long CopyStreamFast<TActivity>(System.IO.Stream sourceStream, System.IO.Stream targetStream,
            long sourceStreamSize, TActivity activity, IProgress<ActivityProgress<TActivity>> progress,
            CancellationToken cancellation, int bufferSize = 65536)
        {
            // Implementation: we're using two buffers in ping-pong fashion, because you can't read into a buffer
            // that is still being written. The two tasks are: read and write. The read task is overlapped with
            // the write task, which is like a push-pull scenario of two workers... By the time you write buffer 0,
            // you have already asked for buffer 1 to be read. Since there are only two buffers, the code is still
            // bound by memory usage, and will not continue to grab more memory.
            byte[][] buffers = new[] { new byte[bufferSize], new byte[bufferSize] };

            // A total of zero means the size is unknown.
            var bytesToCopy = ActivityProgress.Create(activity, 0d, (double)sourceStreamSize);
            progress?.Report(bytesToCopy);

            int bufferA = 0;
            var writeTask = Task.CompletedTask;
            // The buffer for this read is only reused after the write from two iterations back has
            // finished, as waited on below.
            for (int i; (i = sourceStream.ReadAsync(buffers[bufferA], 0, bufferSize, cancellation).GetAwaiter().GetResult()) > 0;)
            {
                // The previous write must finish before the next one is started, so writes stay in
                // order and use the other buffer.
                writeTask.GetAwaiter().GetResult();
                writeTask = targetStream.WriteAsync(buffers[bufferA], 0, i, cancellation);
                // Reports the count before adding this read, so the first report after the start
                // one is skipped, and progress lags one buffer behind.
                if (bytesToCopy.Current > 0)
                {
                    progress?.Report(bytesToCopy);
                }
                bytesToCopy.Current += i;
                // XOR with 1 toggles between 0 and 1, so this only works with exactly two buffers.
                bufferA ^= 1;   // relies on buffers being always 2 in a 0-1 buffer ping-pong sceneario
            }

            // With zero bytes copied no write was started, so there is nothing to wait for and no
            // final report.
            if (bytesToCopy.Current > 0)
            {
                writeTask.GetAwaiter().GetResult();
                progress?.Report(bytesToCopy);
            }

            // With a 65536 buffer and a 150000-byte source, reads of 65536, 65536 and 17928 give
            // 150000.
            return (long)bytesToCopy.Current;
        }

        /// <summary>
        /// Copies all data from one stream to another, while reporting progress.
        /// </summary>
        /// <typeparam name="TActivity">Type of the activity object that accompanies progress object</typeparam>
        /// <param name="sourceStream">Source stream from which to read till EOF</param>
        /// <param name="targetStream">Target stream to which to write</param>
        /// <param name="activity">Custom object to pass along to progress</param>
        /// <param name="progress">Progress object to return progress with</param>
        /// <param name="cancellation">Cancellation for cutting this operation short</param>
        /// <param name="bufferSize">Size of I/O buffers, in bytes</param>
        /// <returns>How many bytes were copied</returns>
        public static long CopyStreamFast<TActivity>(System.IO.Stream sourceStream, System.IO.Stream targetStream,
            TActivity activity, IProgress<ActivityProgress<TActivity>> progress,
            CancellationToken cancellation, int bufferSize = 65536) =>
                CopyStreamFast(sourceStream, targetStream, 0L, activity, progress, cancellation, bufferSize);

        public static bool TryConvertIECToBytes(string numberText, string unitText, out double value)
        {
            if (double.TryParse(numberText, out double number) && IEC.TryGetPrefixValue(unitText, out long unit))
            {
                // For example, number 1.5 times a unit of 1024 gives 1536.
                value = number * unit;
                return true;
            }
            value = 0;
            return false;
        }

        public static bool EndsWith(this string text, char letter) =>
            text != null ? (text.Length > 0 && text[text.Length - 1] == letter) : throw new ArgumentNullException(nameof(text));

        public static bool StartsWith(this string text, char letter) =>
            text != null ? (text.Length > 0 && text[0] == letter) : throw new ArgumentNullException(nameof(text));

        /// <summary>
        /// Fractions are truncated; -1 passes as an infinite timeout and anything below -1 or above
        /// int.MaxValue throws.
        /// </summary>
        public static int TimeSpanToMilliseconds(TimeSpan timeout)
        {
            long result = (long)timeout.TotalMilliseconds;
            if (result < -1 || result > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
            return (int)result;
        }
    }
}
