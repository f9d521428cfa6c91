/*
 * Raised when more than one realm map row shares a realm id; the message ends with that id.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class MultipleRealmsForIdException : Exception
    {
        public MultipleRealmsForIdException(Guid realmId) :
            base($"{Exceptions.AzureExceptionMessages.MultipleRealmsForId}{realmId}") { }
    }
}
