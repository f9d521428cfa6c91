/*
 * Wraps another exception, reusing its message and keeping it as the inner exception.
 */
using System;

namespace Lannoto.Providers.Buses
{
    public class BusException : Exception
    {
        public BusException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }
}
