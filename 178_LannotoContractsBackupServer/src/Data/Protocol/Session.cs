using Lannoto.Contracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// Member names such as auth-token and vm-list are wire names, so changing a Name value breaks
    /// serialization with existing peers.
    /// </summary>
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "session")]
    public class Session
    {
        [DataMember(Name = "auth-token")]
        public string AuthToken { get; set; }

        [DataMember(Name = "session-type")]
        public SessionTypes SessionType { get; set; }

        /// <summary>
        /// LastSessionHeartbeat is null until the first heartbeat; the constructor sets it to null
        /// explicitly.
        /// </summary>
        [DataMember(Name = "LastSessionHeartbeat")]
        public DateTime? LastSessionHeartbeat { get; set; }

        /// <summary>
        /// Transmission encryption password for the current session. When assigned a length
        /// greater than zero a symmetrical encryption key will be generated and used for all
        /// cloud traffic that is a part of this session
        /// </summary>
        [DataMember(Name = "tranmission-encryption-password")]
        public string TransmissionEncryptionPassword { get; set; }

        [DataMember(Name = "expiry")]
        public DateTime Expiry { get; set; }

        [DataMember(Name = "status")]
        public SessionStatus Status { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Vms has a private setter and is filled by the constructor; callers add to the existing
        /// list instead of replacing it.
        /// </summary>
        [DataMember(Name = "vm-list")]
        public List<SessionVm> Vms { get; private set; }

        [DataMember(Name = "user")]
        public string User { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "freespaceavailable")]
        public Int64 FreeSpaceAvailable { get; set; }

        [DataMember(Name = "SessionError")]
        public bool SessionError { get; set; }

        [DataMember(Name = "SessionErrorCode")]
        public string SessionErrorCode { get; set; }

        /// <summary>
        /// ClientType defaults to Version5 in the constructor unless the caller passes another
        /// value.
        /// </summary>
        [DataMember(Name = "client-type")]
        public ClientTypes ClientType { get; set; }

        /// <summary>
        /// The explicit EnumMember values serialize each member by name, so reordering the members
        /// is safe but renaming a Value is not.
        /// </summary>
        [DataContract(Namespace = "lannoto-wan-protocol", Name = "SessionTypes")]
        public enum SessionTypes
        {
            /// <summary>
            /// Backup (Replication) Session
            /// </summary>
            [EnumMember(Value = "BackupSession")]
            BackupSession,
            /// <summary>
            /// Restore Session
            /// </summary>
            [EnumMember(Value = "RestoreSession")]
            RestoreSession,
            /// <summary>
            /// Rollback (Existing Replica to last known good) Session
            /// </summary>
            [EnumMember(Value = "RollbackSession")]
            RollbackSession,
            /// <summary>
            /// Seed Import Session
            /// </summary>
            [EnumMember(Value = "SeedImportSession")]
            SeedImportSession,
            /// <summary>
            /// Seed Export Session
            /// </summary>
            [EnumMember(Value = "SeedExportSession")]
            SeedExportSession,
            /// <summary>
            /// Retention (based on Consecutive, Weekly, Monthly etc schemes) Session
            /// </summary>
            [EnumMember(Value = "RetentionSession")]
            RetentionSession
        }

        /// <summary>
        /// These values are sent as their names (Version4, Version5, ...), not as numbers.
        /// </summary>
        [DataContract(Namespace = "lannoto-wan-protocol", Name = "ClientTypes")]
        public enum ClientTypes
        {
            [EnumMember(Value = "Version4")]
            Version4,
            [EnumMember(Value = "Version5")]
            Version5,
            // The client types the WAN proxies (222) send: the agent's and the Hyper-V backup server's.
            [EnumMember(Value = "LannotoAgent")]
            LannotoAgent,
            [EnumMember(Value = "BackupServerHyperV")]
            BackupServerHyperV
        }

        /// <summary>
        /// FreeSpaceAvailable, SessionError, SessionErrorCode and TransmissionEncryptionPassword
        /// are not set here and keep their type defaults of 0, false and null.
        /// </summary>
        public Session(string authToken, SessionTypes sessionType, DateTime expiry, SessionStatus status, string sessionId,
            string user, string host, ClientTypes clientType = ClientTypes.Version5)
        {
            AuthToken = authToken;
            SessionType = sessionType;
            Expiry = expiry;
            Status = status;
            Id = sessionId;
            User = user;
            Vms = new List<SessionVm>();
            Host = host;
            LastSessionHeartbeat = null;
            ClientType = clientType;
        }
    }
}
