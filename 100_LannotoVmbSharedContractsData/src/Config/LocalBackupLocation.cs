using Lannoto.Vmb.SharedContracts.Data.Hardware;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class LocalBackupLocation : BackupLocation
    {
        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        /// <summary>
        /// Id of the volume
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>
        /// User specified, only used for GUI purposes.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FileSystem { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public string TransientOriginalDirectoryForRestore { get; set; }

        [DataMember]
        public BackupLocationParentHost ConnectedToHost { get; set; }
        [DataMember]
        public string SharedAsPath { get; set; }

        [DataMember]
        public NetworkCredential SharedAsCredentials { get; set; }

        /// <summary>
        /// Size of drive in bytes
        /// </summary>
        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// Null when the free space is not known.
        /// </summary>
        [DataMember]
        public long? FreeSpace { get; set; }

        /// <summary>
        /// The LastUsedDeviceId is set when a backup device is dismounted. This is needed because the shadow store for the backup device will thereby
        /// become accessible on other VMWare hosts. In order for the host client to be able to detect whether we're looking at the orignial location or not,
        /// the previous device id will be passed on in this parameter. When a host client thereby detects that the LastUsedDeviceId exists at the location,
        /// it knows that it has to use the local cache for shadow store queries.
        /// </summary>
        [DataMember]
        public string LastUsedDeviceId { get; set; }

        [DataMember]
        public DriveType DriveTypeId { get; set; }

        /// <summary>
        /// Sets the device id of the underlying volume. In terms of VMWare this is actually the VMWare Datastore ID as opposed
        /// to a system PNP id of the volume object.
        /// </summary>
        /// <param name="deviceId"></param>
        public void SetDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId));
            }
            DeviceId = deviceId;
		}

        public LocalBackupLocation()
        {
            LocationType = LocationType.Local;
        }

        public override string ToString()
        {
            // Example: device "ds1" with directory "backups" gives "ds1\backups".
            return $"{DeviceId}\\{Directory}";
        }

        public override bool IsLannotoShared()
        {
            // The local location cannot be a shared folder. User cannot setup a network share
            // to point to a local folder.
            return false;
        }
    }
}
