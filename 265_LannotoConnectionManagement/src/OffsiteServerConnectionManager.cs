/*
 * Implements IConnectionManager with no state and no dependencies, and every member, Load
 * included, throws NotSupportedException. Creating an instance succeeds because nothing runs on
 * construction, but any call made through the interface fails at once. Callers therefore get no
 * connection details, local or remote, from this type.
 */
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;

namespace Lannoto.Connection.Management
{
    public class OffsiteServerConnectionManager : IConnectionManager
    {
        public IServiceConnectionDetails BuildConnectionDetails(string serverAddress, Credential credential, string authenticatioToken)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByBackupLocation(BackupLocation location)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetDefaultConnectionDetails(HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.NullType)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByManagedByBackupAgentId(string id = null)
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionDetailsForLocalAuthentication()
        {
            throw new NotSupportedException();
        }

        public IServiceConnectionDetails GetConnectionByHostId(string hostId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the other managers, whose constructors call Load, this one has no constructor, so
        /// the throw here happens only on an explicit call.
        /// </summary>
        public void Load()
        {
            throw new NotSupportedException();
        }
        public string GetBackupAgentId()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns no array, not even an empty one; the call throws.
        /// </summary>
        public IServiceConnectionDetails[] GetAllLocalBackupAgentConnectionDetails()
        {
            throw new NotSupportedException();
        }
    }
}
