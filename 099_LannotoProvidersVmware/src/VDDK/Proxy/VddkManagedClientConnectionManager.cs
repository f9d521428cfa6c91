/*
 * Gives connection details for a single local VDDK managed process named by its endpoint
 * identifier. Every lookup that returns details yields the same object shape: address "localhost"
 * and the identifier as channel name, which VddkManagedClientProxyHelper turns into a named-pipe
 * address. Lookups by address, backup location, agent or host, and the agent id query, throw
 * NotSupportedException.
 */
using System;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Vmware.Vddk.Proxy
{
    /// <summary>
    /// Knows the one connection there is: the VDDK managed process started for an endpoint
    /// identifier ("jobId-diskUuid") on this machine. Lookups by server, location or host do not
    /// apply to it.
    /// </summary>
    public class VddkManagedClientConnectionManager : IConnectionManager
    {
        /// <summary>
        /// The pipe's channel name; required, since an empty name would not identify one process.
        /// </summary>
        private readonly string endpointIdentifier;

        public VddkManagedClientConnectionManager(string endpointIdentifier)
        {
            if (string.IsNullOrEmpty(endpointIdentifier))
                throw new ArgumentNullException(nameof(endpointIdentifier));

            this.endpointIdentifier = endpointIdentifier;
        }

        /// <summary>
        /// The operating system type is ignored, and a new details object is built on every call.
        /// </summary>
        public IServiceConnectionDetails GetDefaultConnectionDetails(HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.Unknown)
        {
            return new VddkManagedClientConnectionDetails
            {
                ServerAddress = "localhost",
                ServerWcfChannelName = endpointIdentifier
            };
        }

        public IServiceConnectionDetails GetConnectionDetailsForLocalAuthentication()
        {
            // Local authentication needs nothing extra, so the default details are returned.
            return GetDefaultConnectionDetails();
        }

        public IServiceConnectionDetails BuildConnectionDetails(string serverAddress, Credential credential, string authenticatioToken)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByBackupLocation(BackupLocation location)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByManagedByBackupAgentId(string id = null)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByHostId(string hostId)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails[] GetAllLocalBackupAgentConnectionDetails()
        {
            // A one-element array, holding the only known connection.
            return new[] { GetDefaultConnectionDetails() };
        }

        /// <summary>
        /// Nothing to load; all details come from the identifier given at construction.
        /// </summary>
        public void Load()
        {
        }

        public string GetBackupAgentId()
        {
            throw new NotSupportedException();
        }
    }
}
