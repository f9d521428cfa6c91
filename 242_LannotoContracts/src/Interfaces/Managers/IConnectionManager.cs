/*
 * Builds and looks up service connection details. Lookups can go by explicit address and
 * credential, backup location, host or managing backup agent. They can also serve local
 * authentication or give a default for a host OS type. Load is declared alongside the lookups.
 */
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.Managers {
    public interface IConnectionManager {
        IServiceConnectionDetails BuildConnectionDetails(string serverAddress, Credential credential, string authenticatioToken);
        IServiceConnectionDetails GetConnectionByBackupLocation(BackupLocation location);
        /// <summary>
        /// hostOperatingSystemType defaults to Unknown when it is not given.
        /// </summary>
        IServiceConnectionDetails GetDefaultConnectionDetails(HostOperatingSystemType hostOperatingSystemType = HostOperatingSystemType.Unknown);
        IServiceConnectionDetails GetConnectionDetailsForLocalAuthentication();
        /// <summary>
        /// id defaults to null, so the method can be called with no argument.
        /// </summary>
        IServiceConnectionDetails GetConnectionByManagedByBackupAgentId(string id = null);
        IServiceConnectionDetails GetConnectionByHostId(string hostId);
        IServiceConnectionDetails[] GetAllLocalBackupAgentConnectionDetails();
        void Load();
        string GetBackupAgentId();
    }
}
