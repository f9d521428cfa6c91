/*
 * Measures elapsed time with a stopwatch started at construction and passes it to a callback,
 * resetting the count after each report so that each report covers only the time since the
 * previous one. Pause and Start stop and resume counting, RecordPeriodically reports only once
 * RecordPeriod (one minute by default) has passed since the last report, and Dispose stops the
 * watch, reports one final time and turns off further reports.
 */
using System;
using System.Diagnostics;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public sealed class TimeRecorder : IDisposable
    {
        private Stopwatch _watch = Stopwatch.StartNew();
        public TimeSpan RecordPeriod = TimeSpan.FromMinutes(1);
        private readonly Action<TimeSpan> _recordAction;
        private DateTime _lastRecorded = Constants.MinValueUtc;

        public TimeRecorder(Action<TimeSpan> recordAction)
        {
            _recordAction = recordAction;
        }

        public void Record()
        {
            try
            {
                // A null watch means the recorder has been disposed, so later calls do nothing.
                if (_watch != null)
                {
                    _recordAction(_watch.Elapsed);
                    _lastRecorded = DateTime.UtcNow;
                    // Restart keeps a running watch counting from zero, while Reset leaves a
                    // paused watch paused at zero.
                    if (_watch.IsRunning)
                        _watch.Restart();
                    else
                        _watch.Reset();
                }
            }
            catch (Exception e)
            {
                // Errors thrown by the callback are logged as warnings and not rethrown to the
                // caller.
                Tracer.Warn("Error while recording metric", e, this);
            }
        }

        public void RecordPeriodically()
        {
            if (DateTime.UtcNow - _lastRecorded > RecordPeriod)
            {
                Record();
                _lastRecorded = DateTime.UtcNow;
            }
        }

        public void Pause()
        {
            _watch?.Stop();
        }

        public void Start()
        {
            _watch?.Start();
        }

        public void Dispose()
        {
            if (_watch != null)
            {
                _watch.Stop();
                Record();
                // Clearing the watch turns later Record, Pause and Start calls into no-ops, so a
                // second Dispose does not report again.
                _watch = null;
            }
        }
    }
}
