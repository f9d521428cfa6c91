/*
 * Network or local backup location with volume, path, directory, credentials, and control and data
 * ports.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    [DataContract]
    public class LocationDetails : BaseLocation
    {
        [DataMember]
        public string VolumeId { get; set; }

        [DataMember]
        public LoginCredentials NetworkCredentials { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int DataPort { get; set; }

        /// <summary>
        /// Path and VolumeId start empty and NetworkCredentials starts non-null, while Directory
        /// stays null until set.
        /// </summary>
        public LocationDetails()
        {
            Path = "";
            VolumeId = "";
            NetworkCredentials = new LoginCredentials();
        }

        /// <summary>
        /// Joins the two with one backslash: device "NAS01" and Directory "Backups" give
        /// "NAS01\Backups"; a null Directory gives "NAS01\".
        /// </summary>
        public string GetCombinedFullPath(string deviceName)
        {
            return deviceName + "\\" + Directory;
        }
    }
}
