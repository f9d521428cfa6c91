using System;

namespace Lannoto.Store.Foundation.Providers.Common.Timestamping
{
    /// <summary>
    /// Thrown when the version of a timestamped file cannot be settled; Reason tells why.
    /// </summary>
    public class TimestampedFileException : Exception
    {
        public readonly TimestampedFileStatus Reason;

        public TimestampedFileException(string message, TimestampedFileStatus reason)
            : base(message)
        {
            Reason = reason;
        }
    }
}
