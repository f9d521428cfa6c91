using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DriveManagement
{
    /// <summary>
    /// Contains the status of a drive connected to the machine
    /// </summary>
    [DataContract]
    public class LannotoDriveStatus
    {
        /// <summary>
        /// Free space available on drive in bytes
        /// </summary>
        [DataMember]
        public long FreeSpace { get; set; }

        /// <summary>
        /// Boolean flag to indicate whether the drive is connected.
        /// </summary>
        [DataMember]
        public bool IsDriveConnected { get; set; }

        /// <summary>
        /// Boolean flag to indicate whether the drive is shared.
        /// </summary>
        [DataMember]
        public bool IsDriveShared { get; set; }
    }
}
