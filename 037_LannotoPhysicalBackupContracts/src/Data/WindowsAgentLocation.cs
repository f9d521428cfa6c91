/*
 * Adapts a LocationDetails to ILocationDetails; it derives the location type from the path and
 * exposes the network credentials as three flat string properties.
 */
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Locations;
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class WindowsAgentLocation : LocationDetails, ILocationDetails
    {
        private string path;

        /// <summary>
        /// Path is assigned first and its setter derives LocationType, but the next line overwrites
        /// that with the source's LocationType, so the copied value wins.
        /// </summary>
        public WindowsAgentLocation(LocationDetails locationDetails)
        {
            Path = locationDetails.Path;
            LocationType = locationDetails.LocationType;
            NetworkCredentials = locationDetails.NetworkCredentials;
        }
        public string Path
        {
            get => path;
            // After LongPaths.Revert, a path that starts with two backslashes, such as
            // \\server\share, sets the type to Network; anything else, including a drive-letter
            // path, sets it to Local.
            set
            {
                path = value;
                if (LongPaths.Revert(path).IndexOf(@"\\") == 0)
                {
                    LocationType = LocationType.Network;
                }
                else
                {
                    LocationType = LocationType.Local;
                }
            }
        }
        public string NetworkDomain
        {
            get => NetworkCredentials.Domain;
            set => NetworkCredentials.Domain = value;
        }
        public string NetworkUsername
        {
            get => NetworkCredentials.Username;
            set => NetworkCredentials.Username = value;
        }
        /// <summary>
        /// The password is converted to and from LannotoEncryptedString on each access, so callers
        /// read and write a plain string.
        /// </summary>
        public string NetworkPassword
        {
            get => (string)NetworkCredentials.Password;
            set => NetworkCredentials.Password = (LannotoEncryptedString)value;
        }
        // ILocationDetails asks for it; a physical server backs up to local and network paths only.
        public CloudLocationDetails CloudLocationDetails { get; set; }
    }
}
