/*
 * Exception type with a parameterless constructor and a message constructor, adding no data of its
 * own.
 */
using System;

namespace Lannoto.Contracts.Data.Exceptions
{
    public class DiscoveryAlreadyInProgressException : Exception
    {
        public DiscoveryAlreadyInProgressException()
        {
        }

        public DiscoveryAlreadyInProgressException(string message) : base(message)
        {
        }
    }
}
