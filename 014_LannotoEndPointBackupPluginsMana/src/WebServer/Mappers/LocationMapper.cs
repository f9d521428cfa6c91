/*
 * Converts between the API's location, drive and directory shapes and the agent-side data types.
 * List converters map item by item through the single-item methods. A LocationBrief becomes either
 * an Azure location or a directory or peer location; the latter uses ToCredentails and the
 * API-to-agent LocationType switch. The two LocationType switches mirror each other, and unmatched
 * values become Unknown. The drive and directory list converters, ToLocationDetails and
 * ToCredentails return null for null input.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers
{
    public static class LocationMapper
    {
        public static List<DriveInfoBrief> ToDriveListInfoBrief(this List<DriveInfo> driveInfoList)
        {
            // A null list gives null rather than an empty list, so callers see both cases.
            if (driveInfoList == null)
            {
                return null;
            }

            var driveInfoBriefList = new List<DriveInfoBrief>();

            foreach (var driveInfo in driveInfoList)
            {
                driveInfoBriefList.Add(driveInfo.ToDriveInfoBrief());
            }

            // The result is sorted ascending by DeviceId, so the order of the source list is not
            // kept.
            return driveInfoBriefList.OrderBy(s => s.DeviceId).ToList();
        }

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

        public static List<DirectoryDetailsBrief> ToDirectoryDetailsBrief(
            this List<DirectoryDetails> directoryDetails, string parentNode)
        {
            if (directoryDetails == null)
            {
                return null;
            }

            // Every entry gets the same parentNode as its tree parent, in input order.
            return directoryDetails.Select(s => s.MapDirectoryDetailsToDirectoryDetailsBrief(parentNode)).ToList();
        }

        public static DirectoryDetailsBrief MapDirectoryDetailsToDirectoryDetailsBrief(
            this DirectoryDetails directoryDetails, string parentNode)
        {
            // Id swaps each backslash for '^', e.g. C:\Data\Docs becomes C:^Data^Docs; Children
            // mirrors HasChildDirectories, and Text and OriginalText both start as the directory
            // name.
            return new DirectoryDetailsBrief
            {
                ParentDirectoryFullPath = directoryDetails.ParentDirectoryFullPath,
                DirectoryName = directoryDetails.DirectoryName,
                DirectoryFullPath = directoryDetails.DirectoryFullPath,
                HasChildDirectories = directoryDetails.HasChildDirectories,
                //For jsTreeJson
                Id = directoryDetails.DirectoryFullPath.Replace('\\', '^'),
                Text = directoryDetails.DirectoryName,
                OriginalText = directoryDetails.DirectoryName,
                Parent = parentNode,
                Children = directoryDetails.HasChildDirectories
            };
        }

        public static BaseLocation ToLocationDetails(this LocationBrief location)
        {
            if (location == null)
            {
                return null;
            }
            // A non-blank ConnectionString alone selects the Azure branch; Directory, Path, ports
            // and credentials are then ignored.
            if (!string.IsNullOrWhiteSpace(location.ConnectionString))
            {
                // Id is the text between 'AccountName=' and the next ';', e.g.
                // 'AccountName=store1;EndpointSuffix=x' gives store1; without a match, group 1 is
                // empty and Id is an empty string.
                return new AzureBackupLocation
                {
                    Id = System.Text.RegularExpressions.Regex.Match(location.ConnectionString, @"AccountName=(.+?);").Groups[1].Value,
                    ConnectionString = location.ConnectionString
                };
            }
            // The API's TransmitPort becomes DataPort; LocationType goes through the API-to-agent
            // switch below and credentials through ToCredentails.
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
        /// Returns null for a null location or a Directory location; any other type gets Domain,
        /// Username and Password copied.
        /// </summary>
        public static LoginCredentials ToCredentails(this LocationBrief location)
        {
            // The password is wrapped in LannotoEncryptedString and is never passed on as plain
            // text.
            if (location == null || location.LocationType == Contracts.Data.Api.LocationType.Directory)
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
        /// Members are matched by name; any API value other than Directory, LocalPeer or RemotePeer
        /// maps to the agent's Unknown.
        /// </summary>
        public static Lannoto.WindowsAgent.Contracts.Data.LocationType ToLocationType(this Contracts.Data.Api.LocationType type)
        {
            switch (type)
            {
                case Contracts.Data.Api.LocationType.Directory:
                    return Lannoto.WindowsAgent.Contracts.Data.LocationType.Directory;

                case Contracts.Data.Api.LocationType.LocalPeer:
                    return Lannoto.WindowsAgent.Contracts.Data.LocationType.LocalPeer;

                case Contracts.Data.Api.LocationType.RemotePeer:
                    return Lannoto.WindowsAgent.Contracts.Data.LocationType.RemotePeer;

                default:
                    return Lannoto.WindowsAgent.Contracts.Data.LocationType.Unknown;
            }
        }

        /// <summary>
        /// Reverse of the switch above; any agent value other than the three named ones becomes the
        /// API's Unknown.
        /// </summary>
        public static Contracts.Data.Api.LocationType ToLocationType(this Lannoto.WindowsAgent.Contracts.Data.LocationType type)
        {
            switch (type)
            {
                case Lannoto.WindowsAgent.Contracts.Data.LocationType.Directory:
                    return Contracts.Data.Api.LocationType.Directory;

                case Lannoto.WindowsAgent.Contracts.Data.LocationType.LocalPeer:
                    return Contracts.Data.Api.LocationType.LocalPeer;

                case Lannoto.WindowsAgent.Contracts.Data.LocationType.RemotePeer:
                    return Contracts.Data.Api.LocationType.RemotePeer;

                default:
                    return Contracts.Data.Api.LocationType.Unknown;
            }
        }

        /// <summary>
        /// Keeps only the Id and Name of each customer, in input order.
        /// </summary>
        public static List<CustomerInfoBrief> ToCustomerInfoBriefs(this List<CustomerInfo> customerInfos)
        {
            return customerInfos.Select(c => new CustomerInfoBrief
            {
                Id = c.Id,
                Name = c.Name
            }).ToList();
        }

        /// <summary>
        /// Pairs the given list with the customer id; the same list reference is stored, not copied
        /// or filtered.
        /// </summary>
        public static CustomerBackupLocationsBrief ToCustomerBackupLocationsBrief(this List<AzureBackupLocation> backupLocations, string customerId)
        {
            return new CustomerBackupLocationsBrief
            {
                CustomerId = customerId,
                BackupLocations = backupLocations
            };
        }
    }
}
