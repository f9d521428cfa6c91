/*
 * A status for a server location that adds the server host's name, address, display name, host
 * type, operating system type and two replication flags.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.LocationManagement
{
	[DataContract]
	public class ServerLocationStatus : BackupLocationStatus
	{
		[DataMember]
		public string HostName { get; set; }
		[DataMember]
		public string HostAddress { get; set; }
		[DataMember]
		public string DisplayName { get; set; }
		[DataMember]
		public HostType HostType { get; set; }
        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }
        /// <summary>
        /// ReplicationSupported and ReplicationDataConnectionEstablished are separate flags, so a
        /// server can support replication while its data connection is not yet established.
        /// </summary>
        [DataMember]
        public bool ReplicationSupported { get; set; }
        [DataMember]
        public bool ReplicationDataConnectionEstablished { get; set; }
    }
}
