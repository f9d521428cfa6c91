/*
 * Raised when a realm hash cannot be mapped because it already has a mapping.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class RealmMapConflictException : Exception
    {
        public RealmMapConflictException(string message) : 
            base(message) { }
    }
}
