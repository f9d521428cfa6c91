/*
 * Decides whether a service connection points at the local machine.
 */
using System;
using Lannoto.Contracts.Interfaces.Proxy;

namespace Lannoto.Contracts.Mappers.Connections
{
    /// <summary>
    /// ConnectionMapper class with extension methods to IServiceConnectionDetails
    /// </summary>
    public static class ConnectionMapper
    {
        public static bool IsLocalConnection(this IServiceConnectionDetails serviceConnectionDetails)
        {
            return serviceConnectionDetails.ServerAddress.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   serviceConnectionDetails.ServerAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
