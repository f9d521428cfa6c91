namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    ///     A host (standalone or cluster) to show on the homepage, and the hosts within it
    /// </summary>
    [DataContract]
    public class CmcInstance
    {
        /// <summary>
        /// Version information for CMC
        /// </summary>
        [DataMember]
        public VersionDetails VersionDetails { get; set; }

        /// <summary>
        ///     The set of hosts (1 or more indicates a cluster, otherwise just a standalone host)
        /// </summary>
        [DataMember]
        public List<CmcHost> Hosts { get; set; }

        /// <summary>
        ///     The connection status of the main instance (i.e. standalone or cluster)
        /// </summary>
        [DataMember]
        public CmcConnectionStatus ConnectionStatus { get; set; }

        /// <summary>
        ///     The backup location status of the main instance (i.e. standalone or cluster)
        /// </summary>
        [DataMember]
        public CmcBackupLocationStatus BackupLocationStatus { get; set; }
    }
}
