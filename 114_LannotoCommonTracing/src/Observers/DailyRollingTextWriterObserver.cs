/*
 * Rolls a log file when the local calendar day changes, by giving the generic observer a roll
 * check that compares the file's open date with today.
 */
using System;

namespace Lannoto.Common.Tracing.Observers
{
    public class DailyRollingTextWriterObserver : RollingTextWriterObserver<DateTimeOffset>
    {
        public DailyRollingTextWriterObserver(Func<RollArgs, string> filenameCallback)
            : base(RollDailyLocal, filenameCallback, default(DateTimeOffset))
        {
        }

        public DailyRollingTextWriterObserver(Func<RollArgs, string> filenameCallback, Action<RollArgs, string, string> closeAction)
            : base(RollDailyLocal, filenameCallback, closeAction, default)
        {
        }

        public static bool RollDailyLocal(RollArgs args)
        {
            // Example: a file opened at 23:50 and a line at 00:05 the next day give different
            // dates, so the file rolls.
            args.State = DateTimeOffset.Now;
            return args.CreationTime.Date != args.State.Date;
        }
    }
}
