/*
 * Each public method here runs one request in its own short-lived client-metadata session on the
 * server. It builds control-connection details and session details from a server backup location,
 * starts a session, makes exactly one call with the returned session id, ends that session, and
 * then returns what the call produced. All three methods share only the injected connection and
 * the protocol version given at construction. Nothing is kept between calls, so the methods need
 * no call order.
 */
using System.Collections.Generic;
using Lannoto.Common.Backup;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.AosV7.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Contracts.Restore;

namespace Lannoto.Store.AosV7
{
    /// <summary>
    /// Implements both interfaces with the same start, call and end pattern, and it holds no
    /// per-request state.
    /// </summary>
    public class AosOperationProvider : IAosOperation, IRestoreableVersions
    {
        private readonly IAosConnection aosConnection;
        /// <summary>
        /// Passed into every SessionDetails built here, so all sessions from one instance use the
        /// same protocol version.
        /// </summary>
        private readonly ProductProtocolVersion productProtocolVersion;


        public AosOperationProvider(IAosConnection aosConnection, ProductProtocolVersion productProtocolVersion)
        {
            this.aosConnection = aosConnection;
            this.productProtocolVersion = productProtocolVersion;
        }

        public RestoreDetailsResponse GetRestoreDetails(BackupLocation backupLocation, RestoreDetailsRequest restoreDetailsRequest)
        {
            // The cast throws InvalidCastException for any location that is not a
            // ServerBackupLocation, before any server contact is made.
            var serverBackupLocation = (ServerBackupLocation)backupLocation;
            // Control traffic goes to the location's control port, not its data port, with the
            // base URL "api" and the same credentials as the session.
            var controlConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Username,
                Password = serverBackupLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };

            // Uses the metadata session type, unlike the restore and test sessions opened
            // elsewhere in this document.
            var details = new SessionDetails(SessionType.ClientMetadataSession, serverBackupLocation.Username,
                serverBackupLocation.Password, productProtocolVersion);

            SessionResponse session = aosConnection.StartSession(controlConnectionDetails, details);
            var restoreDetailsResponse = aosConnection.GetRestoreDetails(restoreDetailsRequest, session.SessionId);
            // The response is already held in a local, so ending the session here does not affect
            // what is returned.
            aosConnection.EndSession(session.SessionId);

            return restoreDetailsResponse;
        }

        public void UpsertEntityRetentionPolicies(ServerBackupLocation backupLocation, IList<EntityRetentionPolicy> entityRetentionPolicy)
        {

            var controlConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = backupLocation.ServerAddress,
                ServerPort = backupLocation.ControlPort,
                UserName = backupLocation.Username,
                Password = backupLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };

            var details = new SessionDetails(SessionType.ClientMetadataSession, backupLocation.Username,
                backupLocation.Password, productProtocolVersion);

            var session = aosConnection.StartSession(controlConnectionDetails, details);

            // The whole list is sent in one call on this session, and EndSession follows only
            // after that call returns.
            aosConnection.UpsertEntityRetentionPolicies(entityRetentionPolicy, session.SessionId);
            aosConnection.EndSession(session.SessionId);
        }

        public string GetInstallationId(ServerBackupLocation backupLocation)
        {
            var controlConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = backupLocation.ServerAddress,
                ServerPort = backupLocation.ControlPort,
                UserName = backupLocation.Username,
                Password = backupLocation.Password,
                BaseUrl = "api",
                PasswordHash = ""
            };

            var details = new SessionDetails(SessionType.ClientMetadataSession, backupLocation.Username,
                backupLocation.Password, productProtocolVersion);

            var session = aosConnection.StartSession(controlConnectionDetails, details);

            var installationIdResponse=aosConnection.GetInstallationId(session.SessionId);
            aosConnection.EndSession(session.SessionId);
            // Only the id string is taken from the response, after the session has been ended.
            return installationIdResponse.InstallationId;
        }
    }
}
