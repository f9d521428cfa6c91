namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the BackupLocationRestSvcObject; a DTO containing all the data and capabilities of a particular backup location.
    /// </summary>
    [DataContract]
    public class BackupLocation
    {
        /// <summary>
        /// Gets or sets the Backup Location ID.
        /// </summary>
        /// <value>
        /// The BackupLocationId.
        /// </value>
        [DataMember]
        public string BackupLocationId { get; set; }

        /// <summary>
        /// Gets or sets the path of the Backup Location.
        /// </summary>
        /// <value>
        /// The Location path.
        /// </value>
        [DataMember]
        public string LocationPath { get; set; }

        /// <summary>
        /// Gets or sets the priority of the Backup Location.
        /// </summary>
        /// <value>
        /// The Priority.
        /// </value>
        [DataMember]
        public int Priority { get; set; }

        /// <summary>
        /// Gets or sets the type of the Backup Location            
        /// </summary>
        /// <value>
        /// The Location type.
        /// </value>
        [DataMember]
        public string LocationType { get; set; }

        /// <summary>
        /// Gets or sets the FileSystem of the Backup Location.
        /// </summary>
        /// <value>
        /// The FileSystem of the Backup Location.
        /// </value>
        [DataMember] 
        public string FileSystem { get; set; }

        /// <summary>
        /// Gets or sets the size of the Backup Location.
        /// </summary>
        /// <value>
        /// The Size in bytes.
        /// </value>
        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the computer name that the Backup Location is connected to.
        /// </summary>
        /// <value>
        /// The name of the computer which owns the Lannoto Backup Location.
        /// </value>
        [DataMember]
        public string ConnectedToHostName { get; set; }

        /// <summary>
        /// Address of the offsite server. Only meaningful when IsOffsiteBackupLocation is true.
        /// </summary>
        [DataMember]
        public string LannotoOffsiteServerAddress { get; set; }

        /// <summary>
        /// The offsite server is reached through separate control and data ports, with a second
        /// pair used for file transfer. All four are plain integers, and any port left unset is
        /// sent as 0.
        /// </summary>
        [DataMember]
        public int LannotoOffsiteServerControlPort { get; set; }

        [DataMember]
        public int LannotoOffsiteServerDataPort { get; set; }

        [DataMember]
        public int LannotoOffsiteServerFileTransferControlPort { get; set; }

        [DataMember]
        public int LannotoOffsiteServerFileTransferDataPort { get; set; }

        /// <summary>
        /// Marks this location as an offsite server rather than local storage. The offsite address
        /// and port members depend on this flag.
        /// </summary>
        [DataMember]
        public bool IsOffsiteBackupLocation { get; set; }
    }
}
