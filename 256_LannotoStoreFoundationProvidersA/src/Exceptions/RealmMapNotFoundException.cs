/*
 * Raised when no realm map row exists for a realm id; the message ends with that id.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class RealmMapNotFoundException : Exception
    {
        public RealmMapNotFoundException(Guid realmId) :
            base($"{AzureExceptionMessages.RealmNotFound}{realmId}") { }
    }
}
