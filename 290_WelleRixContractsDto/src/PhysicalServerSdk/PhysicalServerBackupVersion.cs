/*
 * Describes one backup version for a realm, identified by its DateTime, with encryption flags and
 * an optional key string carried with it.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerBackupVersion
    {
        [DataMember] 
        public string RealmId { get; set; }

        [DataMember] 
        public DateTime Version { get; set; }

        [DataMember] 
        public bool IsEncrypted { get; set; }

        [DataMember] 
        public bool RequireEncryptionKey { get; set; }

        [DataMember] 
        public string EncryptionKey { get; set; }
    }
}
