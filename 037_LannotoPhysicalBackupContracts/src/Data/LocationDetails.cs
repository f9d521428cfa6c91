/*
 * Describes a backup location and builds its full path; LocationDetailsHelpers.IsChanged compares
 * two locations to see whether the target has changed.
 */
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    [DataContract]
    public class LocationDetails
    {
        public LocationDetails()
        {
            Path = "";
            VolumeId = "";
            NetworkCredentials = new LoginCredentials();
        }
        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public LoginCredentials NetworkCredentials { get; set; }
        
        [DataMember]
        public LocationType LocationType { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Directory { get; set; }
        
        [DataMember]
        public int ControlPort { get; set; }
        
        [DataMember]
        public int DataPort { get; set; }

        /// <summary>
        /// A Local location joins VolumeId and Directory, e.g. "D:" and "Backups" give
        /// "D:\Backups"; every other type returns Path unchanged. The constructor does not set
        /// Directory, so it may be null, which yields "D:\".
        /// </summary>
        public string GetCombinedFullPath()
        {
            if (LocationType == LocationType.Local)
            {
                return $"{VolumeId}\\{Directory}";
            }

            return Path;
        }
        /// <summary>
        /// Ignores LocationType and VolumeId and puts the given device name in front of Directory.
        /// </summary>
        public string GetCombinedFullPath(string deviceName)
        {
            return $"{deviceName}\\{Directory}";
        }
    }

    public static class LocationDetailsHelpers
    {
        /// <summary>
        /// Only VolumeId and Path are compared; a change to Directory, credentials or ports on its
        /// own returns false.
        /// </summary>
        public static bool IsChanged(this LocationDetails oldLocationDetails, LocationDetails newLocationDetails)
        {
            if (oldLocationDetails.VolumeId != newLocationDetails.VolumeId)
            {
                return true;
            }

            if (oldLocationDetails.Path != newLocationDetails.Path)
            {
                return true;
            }

            return false;
        }
    }
}
