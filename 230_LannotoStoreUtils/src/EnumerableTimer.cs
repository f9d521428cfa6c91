/*
 * Wraps a sequence and logs, when enumeration is disposed, the time from the first MoveNext until
 * Dispose. The stopwatch is never stopped, so the figure includes time the consumer spends between
 * items. The object is both the sequence and its own enumerator: GetEnumerator returns this
 * instance, and enumerating it twice continues the same inner enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Utils
{
    public class EnumerableTimer<T> : IEnumerable<T>, IEnumerator<T>
    {
        private readonly IEnumerable<T> _enumerable;
        private readonly object _caller;
        private readonly string _memberName;
        private readonly Stopwatch _stopwatch;
        /// <summary>
        /// Created on first use, so the wrapped sequence is not started until enumeration begins.
        /// </summary>
        private IEnumerator<T> _enumerator;

        private IEnumerator<T> Enumerator
        {
            get
            {
                if (_enumerator == null)
                    _enumerator = _enumerable.GetEnumerator();
                return _enumerator;
            }
        }

        public EnumerableTimer(IEnumerable<T> enumerable, object caller, string memberName = null)
        {
            _enumerable = enumerable;
            _caller = caller;
            _memberName = memberName;
            _stopwatch = new Stopwatch();
        }

        public T Current => Enumerator.Current;

        object IEnumerator.Current => Enumerator.Current;

        public void Dispose()
        {
            // Errors from disposing the inner enumerator are swallowed so the timing line is
            // always written.
            try
            {
                _enumerator?.Dispose();
            }
            catch
            {
                /*swallow, as we only need the stopwatch data here*/
            }

            Tracer.Info($"Time spent enumerating items: {_stopwatch.Elapsed}", _caller, _memberName);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        public bool MoveNext()
        {
            // Started on the first call only; later calls leave it running.
            if (!_stopwatch.IsRunning)
                _stopwatch.Start();

            return Enumerator.MoveNext();
        }

        public void Reset()
        {
            Enumerator.Reset();
            _stopwatch.Reset();
        }
    }
}
