/*
 * Describes one offsite server. Its identity comes through both an EntityId string and an embedded
 * EntityBrief, and it also carries the network address with data and control ports, the version
 * text and an optional numeric code, the timezone, an RSA public key, connection and update status
 * flags, the last infrastructure update time, and counts of accounts, hosts and virtual machines.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Entity;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class OffsiteServerBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public EntityBrief Entity { get; set; }
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Ip { get; set; }

        /// <summary>
        /// The ports are strings here, unlike the int ports in
        /// UnmanagedOffsiteServerBackupLocationToManagedBrief, so converting between the two needs
        /// parsing.
        /// </summary>
        [DataMember]
        public string DataPort { get; set; }

        [DataMember]
        public string ControlPort { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Nullable, so a server can report a Version string with no numeric code.
        /// </summary>
        [DataMember]
        public int? VersionCode { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        [DataMember]
        public RsaParameterBrief PublicKey { get; set; }

        [DataMember]
        public bool Connected { get; set; }

        [DataMember]
        public bool Stale { get; set; }

        [DataMember]
        public bool UpdateError { get; set; }

        [DataMember]
        public bool UpdatingData { get; set; }

        [DataMember]
        public DateTime? LastInfrastructureUpdate { get; set; }

        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public int AccountCount { get; set; }

        [DataMember]
        public int HostCount { get; set; }

        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public bool HasVmWare { get; set; }
    }
}
