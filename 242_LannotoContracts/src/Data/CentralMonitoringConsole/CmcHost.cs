namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using Lannoto.Vmb.SharedContracts.DataBehaviors;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    ///     A Host (standalone or node of a cluster) to be shown in CMC
    /// </summary>
    [DataContract]
    public class CmcHost : IIdentifiable
    {
        /// <summary>
        ///     ID of host
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        ///     Hostname of host
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        ///     E.g. Hyper-V or XenServer
        /// </summary>
        [DataMember]
        public HostType HostType { get; set; }

        /// <summary>
        ///     If not the hostname, then this is the label shown to user
        /// </summary>
        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        ///     Host address (no port number)
        /// </summary>
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        ///     Whether or not to connect via the CMC host
        /// </summary>
        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        /// <summary>
        ///     If the host is failing to connect, this gives the last reason why (if required)
        /// </summary>
        [DataMember]
        public FailedHostConnectionReason FailedHostConnectionReason { get; set; }

        /// <summary>
        ///     The cluster name, is the VMs are clustered
        /// </summary>
        [DataMember]
        public string ClusterName { get; set; }

        /// <summary>
        ///     Status of license for the host or cluster
        /// </summary>
        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }

        /// <summary>
        /// Version information for the host or cluster
        /// </summary>
        [DataMember]
        public VersionDetails VersionDetails { get; set; }

        /// <summary>
        ///     Backup status for host or cluster
        /// </summary>
        [DataMember]
        public BackupStatus BackupStatus { get; set; }

        /// <summary>
        ///     For the host or cluster, time of last successful backup
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulBackupTime { get; set; }

        /// <summary>
        ///     For the host or cluster, time of last backup
        /// </summary>
        [DataMember]
        public DateTime? LastBackupTime { get; set; }

        /// <summary>
        ///     Offsite copy backup status for host or cluster
        /// </summary>
        [DataMember]
        public OffsiteCopyStatus OffsiteCopyStatus { get; set; }

        /// <summary>
        ///     For the host or cluster, time of last successful offsite copy
        /// </summary>
        [DataMember]
        public DateTime? LastSuccessfulOffsiteCopyTime { get; set; }

        /// <summary>
        ///     For the host or cluster, time of last time an offsite copy operation took place
        /// </summary>
        [DataMember]
        public DateTime? LastOffsiteCopyTime { get; set; }

        /// <summary>
        ///     Whether or not we need to close and re-open the connection.
        /// </summary>
        /// <remarks>Forces a client to clear out the connection and build a new one</remarks>
        [DataMember]
        public bool ReconnectRequired { get; set; }
    }
}
