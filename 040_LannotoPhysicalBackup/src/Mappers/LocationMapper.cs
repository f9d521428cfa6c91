/*
 * Maps backup-location data between the agent contracts and the API briefs: drive lists,
 * directory-tree nodes, location details with credentials, and the location-type enum in both
 * directions. Each list method converts its elements with the single-item method beside it. The
 * two ToLocationType overloads are mirror switches (Local and Physical, NetworkShare and Network,
 * Offsite and Server), and any other value becomes Unknown, so the three known values round-trip
 * unchanged. ToLocationDetails relies on ToCredentails and ToLocationType for its nested fields.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.WindowsAgent.Contracts.Data;
using DriveInfo = Lannoto.PhysicalBackup.Contracts.Data.DriveInfo;
using LocationType = Lannoto.PhysicalBackup.Contracts.Data.Api.LocationType;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class LocationMapper
    {
        /// <summary>
        /// A null list gives null; otherwise each drive is converted and the result is sorted by
        /// DeviceId, so drives listed as D:, C: come back as C:, D:. Elements must be non-null,
        /// because ToDriveInfoBrief reads them without a check.
        /// </summary>
        public static List<DriveInfoBrief> ToDriveListInfoBrief(this List<DriveInfo> driveInfoList)
        {
            if (driveInfoList == null)
            {
                return null;
            }

            var result = new List<DriveInfoBrief>();
            foreach (var driveInfo in driveInfoList)
            {
                var brief = driveInfo.ToDriveInfoBrief();
                result.Add(brief);
            }

            return result.OrderBy(s => s.DeviceId).ToList();
        }

        /// <summary>
        /// Copies the six drive fields one for one.
        /// </summary>
        public static DriveInfoBrief ToDriveInfoBrief(this DriveInfo driveInfo)
        {
            return new DriveInfoBrief
            {
                DeviceId = driveInfo.DeviceId,
                FreeSpace = driveInfo.FreeSpace,
                FileSystem = driveInfo.FileSystem,
                Description = driveInfo.Description,
                VolumeName = driveInfo.VolumeName,
                VolumeSerialNumber = driveInfo.VolumeSerialNumber
            };
        }

        /// <summary>
        /// Every entry gets the same parentNode, so the list is treated as the children of a single
        /// node in the tree.
        /// </summary>
        public static List<DirectoryDetailsBrief> ToDirectoryDetailsBrief(
            this List<DirectoryDetails> directoryDetails,
            string parentNode)
        {
            if (directoryDetails == null)
            {
                return null;
            }
            var directoryDetailsBrief = directoryDetails.Select(s => s.MapDirectoryDetailsToDirectoryDetailsBrief(parentNode)).ToList();
            return directoryDetailsBrief;
        }

        /// <summary>
        /// Id is the full path with each backslash replaced by '^', so C:\Data\Logs becomes
        /// C:^Data^Logs. Text and OriginalText both start as the directory name, and Children
        /// mirrors HasChildDirectories.
        /// </summary>
        public static DirectoryDetailsBrief MapDirectoryDetailsToDirectoryDetailsBrief(this DirectoryDetails directoryDetails, string parentNode)
        {
            var result = new DirectoryDetailsBrief
            {
                ParentDirectoryFullPath = directoryDetails.ParentDirectoryFullPath,
                DirectoryName = directoryDetails.DirectoryName,
                DirectoryFullPath = directoryDetails.DirectoryFullPath,
                HasChildDirectories = directoryDetails.HasChildDirectories,
                Id = directoryDetails.DirectoryFullPath.Replace('\\', '^'),
                Text = directoryDetails.DirectoryName,
                OriginalText = directoryDetails.DirectoryName,
                Parent = parentNode,
                Children = directoryDetails.HasChildDirectories
            };
            return result;
        }

        /// <summary>
        /// TransmitPort maps to DataPort, the location type is translated to the agent enum, and
        /// credentials come from ToCredentails.
        /// </summary>
        public static LocationDetails ToLocationDetails(this LocationBrief location)
        {
            if (location == null)
                return null;

            return new LocationDetails
            {
                Directory = location.Directory,
                VolumeId = location.VolumeId,
                Path = location.Path,
                LocationType = location.LocationType.ToLocationType(),
                NetworkCredentials = location.ToCredentails(),
                ControlPort = location.ControlPort,
                DataPort = location.TransmitPort
            };
        }


        /// <summary>
        /// Returns null for a Physical location; for every other type, including Server and
        /// Unknown, it builds credentials and wraps the password in LannotoEncryptedString.
        /// </summary>
        public static LoginCredentials ToCredentails(this LocationBrief location)
        {
            if (location == null || location.LocationType == LocationType.Physical)
            {
                return null;
            }

            return new LoginCredentials
            {
                Domain = location.Domain,
                Username = location.Username,
                Password = new LannotoEncryptedString(location.Password)
            };
        }

        /// <summary>
        /// Gives the API-side value for each agent location type; any value not listed maps to
        /// Unknown.
        /// </summary>
        public static LocationType ToLocationType(this WindowsAgent.Contracts.Data.LocationType type)
        {
            switch (type)
            {
                case WindowsAgent.Contracts.Data.LocationType.Local:
                    return LocationType.Physical;
                case WindowsAgent.Contracts.Data.LocationType.NetworkShare:
                    return LocationType.Network;
                case WindowsAgent.Contracts.Data.LocationType.Offsite:
                    return LocationType.Server;
                default:
                    return LocationType.Unknown;
            }
        }

        /// <summary>
        /// Inverse of the switch above; any API value outside the three known ones maps to the
        /// agent's Unknown.
        /// </summary>
        public static WindowsAgent.Contracts.Data.LocationType ToLocationType(this LocationType type)
        {
            switch (type)
            {
                case LocationType.Physical:
                    return WindowsAgent.Contracts.Data.LocationType.Local;
                case LocationType.Network:
                    return WindowsAgent.Contracts.Data.LocationType.NetworkShare;
                case LocationType.Server:
                    return WindowsAgent.Contracts.Data.LocationType.Offsite;
                default:
                    return WindowsAgent.Contracts.Data.LocationType.Unknown;
            }
        }
    }
}
