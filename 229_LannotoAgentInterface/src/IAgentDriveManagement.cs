/*
 * Declares the WCF contract for drive and backup-location operations on a host: listing local
 * drives, reading a location's status, and creating, checking and removing a share for a local
 * location. Each operation takes a session token and a Host, reports through an
 * AgentServiceReturn, and gives back any data in out parameters.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentDriveManagement
    {
        [OperationContract]
        AgentServiceReturn GetConnectedLocalDrives(string sessionToken, Host host, out List<LocalBackupLocation> driveList);
        
        [OperationContract]
        AgentServiceReturn GetBackupLocationStatus(string sessionToken, Host host, BackupLocation backupLocation, out BackupLocationStatus backupLocationStatus);

        /// <summary>
        /// The shared location comes back in updatedLocation instead of through the argument,
        /// because WCF sends arguments to the service by value.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ShareLocalBackupLocation(string sessionToken, Host host, LocalBackupLocation location, string shareName, string shareDescription, string ipAddress, bool isPrimary, bool isRestore, out LocalBackupLocation updatedLocation);

        [OperationContract]
        AgentServiceReturn IsLocalBackupLocationShared(string sessionToken, Host host, LocalBackupLocation location, out bool isShared);

        [OperationContract]
        AgentServiceReturn DeleteDriveShare(string sessionToken, Host host, LocalBackupLocation location);
    }
}
