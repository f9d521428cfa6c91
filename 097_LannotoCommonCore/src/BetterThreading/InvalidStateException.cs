using System;

namespace Lannoto.Common.Core.BetterThreading
{
    /// <summary>
    /// Thrown when a lock is released without being held or its counters are inconsistent.
    /// </summary>
    public class InvalidStateException : InvalidOperationException
    {
        public InvalidStateException(string message) : base(message)
        {
        }
    }
}
