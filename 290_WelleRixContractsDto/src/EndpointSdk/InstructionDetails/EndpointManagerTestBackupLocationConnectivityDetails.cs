using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails
{
    /// <summary>
    /// Instruction payload naming a backup location to test: a connection string for cloud storage,
    /// otherwise a network path with encrypted credentials.
    /// </summary>
    [DataContract]
    public class EndpointManagerTestBackupLocationConnectivityDetails
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public BackupLocationType BackupLocationType { get; set; }

        [DataMember]
        public TestBackupLocationConnectivityType TestBackupLocationConnectivityType { get; set; }

        [DataMember]
        public string ConnectionString { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
