/*
 * Raised with a caller-supplied message when retrying has been given up.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class NoMoreRetriesException : Exception
    {
        public NoMoreRetriesException(string message)
            : base(message)
        {
        }
    }
}
