/*
 * An exception type that carries only a message and adds no data of its own.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Common.Exceptions
{
    public class LockingServiceException : Exception
    {
        public LockingServiceException(string message)
            : base(message)
        {
        }
    }
}
