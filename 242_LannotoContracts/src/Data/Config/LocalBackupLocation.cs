using Lannoto.Contracts.Data.Hardware;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{

    /// <summary>
    /// Contains details related to a backup location that is on a local device (computer) or network computer.
    /// </summary>
    [DataContract()]
    public class LocalBackupLocation : BackupLocation
    {
        [DataMember]
        public string VolumeSerialNumber { get; set; }

        [DataMember]
        public string VolumeName { get; set; }

        [DataMember()]
        public string DeviceId { get; set; }

        [DataMember()]
        public string Name { get; set; }

        [DataMember()]
        public string FileSystem { get; set; }

        [DataMember()]
        public string Directory { get; set; }

        [DataMember]
        public string TransientOriginalDirectoryForRestore { get; set; }

        /// <summary>
        /// Host the drive is attached to, kept in the reduced parent-host form.
        /// </summary>
        [DataMember]
        public BackupLocationParentHost ConnectedToHost { get; set; }

        [DataMember]
        public string SharedAsPath { get; set; }

        [DataMember]
        public NetworkCredential SharedAsCredentials { get; set; }

        [DataMember()]
        public long Size { get; set; }

        [DataMember()]
        public long? FreeSpace { get; set; }

        /// <summary>
        /// Gets or sets the last sucessfully used Device Id (in case the drive was renumerated as a different device id between jobs, this will allow us to cross reference connection stats and also resume an interupted backup if it was self restarted.
        /// </summary>
        [DataMember]
        public string LastUsedDeviceId { get; set; }

        [DataMember]
        public DriveType DriveTypeId { get; set; }

        /// <summary>
        /// Mainly for testing purposes to allow for injecting deviceids if we need to
        /// </summary>
        /// <param name="deviceId"></param>
        public void SetDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException("deviceId");
            }
            this.DeviceId = deviceId;
        }

        public LocalBackupLocation()
        {
            LocationType = LocationType.Local;
        }

        /// <summary>
        /// Gets a string representation of a backup location's device id and directory.
        /// </summary>
        /// <returns>The string representation of a backup location's device id and directory.</returns>
        /// <seealso cref="T:System.Object"/>
        public override string ToString()
        {
            // For example, device "D:" and directory "Backups" give "D:\Backups".
            return string.Format("{0}\\{1}", DeviceId, Directory);
        }

        public override bool IsLannotoShared()
        {
            return false;
        }

        public object Clone()
        {
            // ID, TransientOriginalDirectoryForRestore, FreeSpace, LastUsedDeviceId and
            // DriveTypeId are not copied. The parent host and share credential are deep-copied.
            return new LocalBackupLocation()
            {
                Description = Description,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority,
                DeviceId = DeviceId,
                Name = Name,
                FileSystem = FileSystem,
                Directory = Directory,
                Size = Size,
                LocationType = LocationType,
                VolumeName = VolumeName,
                VolumeSerialNumber = VolumeSerialNumber,
                ConnectedToHost = (ConnectedToHost == null) ? null : (BackupLocationParentHost)ConnectedToHost.Clone(),
                SharedAsPath = SharedAsPath,
                SharedAsCredentials = (SharedAsCredentials == null) ? null : new NetworkCredential(SharedAsCredentials.ID, SharedAsCredentials.Username, SharedAsCredentials.Password, SharedAsCredentials.Domain)
            };
        }
    }
}
