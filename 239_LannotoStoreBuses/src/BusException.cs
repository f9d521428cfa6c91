/*
 * Wraps another exception as a bus failure, reusing its message.
 */
using System;

namespace  Lannoto.Store.Buses
{
    public class BusException : Exception
    {
        public BusException(Exception innerException) : base(innerException.Message, innerException) { }
    }

}
