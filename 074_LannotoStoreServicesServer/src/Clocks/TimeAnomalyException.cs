/*
 * Exception that can carry a measured time discrepancy along with its message, so a catcher can
 * read how far apart the compared times were.
 */
using System;

namespace Lannoto.Store.Services.Server.Clocks
{
    internal class TimeAnomalyException : Exception
    {
        /// <summary>
        /// Left at TimeSpan.Zero by every constructor except the one taking a TimeSpan.
        /// </summary>
        public TimeSpan Discrepancy;

        public TimeAnomalyException()
        {
        }

        public TimeAnomalyException(string message) : base(message)
        {
        }

        public TimeAnomalyException(string message, TimeSpan discrepency) : base(message)
        {
            Discrepancy = discrepency;
        }


        public TimeAnomalyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
