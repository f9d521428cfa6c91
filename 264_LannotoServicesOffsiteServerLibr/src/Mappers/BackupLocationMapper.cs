/*
 * Converts backup locations between the configuration model and the brief transfer objects, and
 * turns directory listings into drive-explorer tree nodes. The two MapLocation extension methods
 * run in opposite directions. Each branches on the location type, casts the input to its concrete
 * Local, Network or DataStore subtype and copies that subtype's fields. MapLocationForSeedImport
 * repeats the reverse mapping for Local and Network only. The directory methods do not depend on
 * the location mapping, and the list overload applies the single-entry overload to each item.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Mappers;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Dto = Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using ConfigDto = Lannoto.Vmb.SharedContracts.Data.Config;
using OsContractData = Lannoto.Contracts.OffsiteServer.Service.Data;


namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class BackupLocationMapper
    {
        /// <summary>
        /// Returns null for a null input. The common fields are set first, and the type-specific
        /// branch then adds its own fields. A type other than the three handled ones yields a brief
        /// holding only Id, LocationType and Description.
        /// </summary>
        public static Dto.BackupLocationBrief MapLocation(this ConfigDto.BackupLocation backupLocation)
        {
            if (backupLocation == null) return null;

            var backupLocationBrief = new Dto.BackupLocationBrief
            {
                Id = backupLocation.ID,
                LocationType = (Dto.Enums.LocationType)backupLocation.LocationType,
                Description = Helpers.Utilities.FormatBackupLocationDescription(backupLocation)
            };

            if (backupLocation.LocationType == ConfigDto.LocationType.Local)
            {
                // The cast assumes a Local type is always carried by a LocalBackupLocation
                // instance; any other instance throws InvalidCastException.
                var local = (ConfigDto.LocalBackupLocation)backupLocation;
                backupLocationBrief.DeviceId = local.DeviceId;
                backupLocationBrief.FileSystem = local.FileSystem;

                // FreeSpace is nullable here; when it is null the brief keeps its default value
                // instead of receiving a converted one.
                if (local.FreeSpace != null) backupLocationBrief.FreeSpace = (long)local.FreeSpace;
                backupLocationBrief.Directory = local.Directory;
                backupLocationBrief.Name = local.Name;
                // The path is built from the device id, passed through AddSlash, combined with the
                // directory. A null directory is replaced by an empty string before combining.
                backupLocationBrief.LocationPath = Paths.Combine(Paths.BasicPathOps.AddSlash(local.DeviceId), local.Directory ?? string.Empty);
                backupLocationBrief.VolumeName = local.VolumeName;
                backupLocationBrief.VolumeSerialNumber = local.VolumeSerialNumber;
                backupLocationBrief.Size = local.Size;
            }
            else if (backupLocation.LocationType == ConfigDto.LocationType.Network)
            {
                var network = (ConfigDto.NetworkBackupLocation)backupLocation;
                // The credential is cast to Credential to read the ID and to UserAccountCredential
                // to read Username and Password. Either cast throws if the stored credential is of
                // another type, while Domain is read without a cast.
                backupLocationBrief.CredentialId = ((ConfigDto.Credential)network.Credential).ID;
                backupLocationBrief.UncPath = network.UncPath;
                backupLocationBrief.Username = ((ConfigDto.UserAccountCredential)network.Credential).Username;
                backupLocationBrief.Password = ((ConfigDto.UserAccountCredential)network.Credential).Password;
                backupLocationBrief.Domain = network.Credential.Domain;
                if (network.FreeSpace != null) backupLocationBrief.FreeSpace = (long)network.FreeSpace;
            }
            else if (backupLocation.LocationType == ConfigDto.LocationType.DataStore)
            {
                var local = (ConfigDto.DataStoreBackupLocation)backupLocation;
                backupLocationBrief.Name = local.Name;
                // This replaces the formatted description set earlier with the raw Description,
                // read through the base BackupLocation type.
                backupLocationBrief.Description = ((ConfigDto.BackupLocation)local).Description;
                backupLocationBrief.VolumeName = local.VolumeName;
            }

            return backupLocationBrief;
        }

        /// <summary>
        /// The input is not null-checked, so a null brief throws NullReferenceException. An
        /// unrecognised location type returns null.
        /// </summary>
        public static ConfigDto.BackupLocation MapLocation(this Dto.BackupLocationBrief backupLocation)
        {
            ConfigDto.BackupLocation backupLoc = null;
            if (backupLocation.LocationType == Dto.Enums.LocationType.Local)
            {
                backupLoc = new ConfigDto.LocalBackupLocation
                {
                    ID = backupLocation.Id,
                    Description = backupLocation.Description,
                    DeviceId = backupLocation.DeviceId,
                    Directory = backupLocation.Directory,
                    FileSystem = backupLocation.FileSystem,
                    LastUsedDeviceId = backupLocation.LastUsedDeviceId,
                    Name = backupLocation.Name,
                    VolumeName = backupLocation.VolumeName,
                    VolumeSerialNumber = backupLocation.VolumeSerialNumber
                };
            }
            else if (backupLocation.LocationType == Dto.Enums.LocationType.Network)
            {
                backupLoc = new ConfigDto.NetworkBackupLocation
                {
                    ID = backupLocation.Id,
                    Description = backupLocation.Description,
                    Credential = new ConfigDto.NetworkCredential(backupLocation.CredentialId, backupLocation.Username, backupLocation.Password, backupLocation.Domain),
                    FreeSpace = backupLocation.FreeSpace,
                    Size = backupLocation.Size,
                    UncPath = backupLocation.UncPath
                };
            }
            else if (backupLocation.LocationType == Dto.Enums.LocationType.DataStore)
            {
                backupLoc = new ConfigDto.DataStoreBackupLocation
                {
                    ID = backupLocation.Id,
                    Description = backupLocation.Description,
                    Name = backupLocation.Name,
                    VolumeName = backupLocation.VolumeName,
                };

            }

            return backupLoc;
        }

        /// <summary>
        /// This is not an extension method. It builds the same Local and Network objects as the
        /// reverse MapLocation and returns null for DataStore or any other type.
        /// </summary>
        public static ConfigDto.BackupLocation MapLocationForSeedImport(Dto.BackupLocationBrief backupLocation)
        {
            ConfigDto.BackupLocation backupLoc = null;
            if (backupLocation.LocationType == Dto.Enums.LocationType.Local)
            {
                backupLoc = new ConfigDto.LocalBackupLocation
                {
                    ID = backupLocation.Id,
                    Description = backupLocation.Description,
                    DeviceId = backupLocation.DeviceId,
                    Directory = backupLocation.Directory,
                    FileSystem = backupLocation.FileSystem,
                    LastUsedDeviceId = backupLocation.LastUsedDeviceId,
                    Name = backupLocation.Name,
                    VolumeName = backupLocation.VolumeName,
                    VolumeSerialNumber = backupLocation.VolumeSerialNumber
                };
            }
            else if (backupLocation.LocationType == Dto.Enums.LocationType.Network)
            {
                backupLoc = new ConfigDto.NetworkBackupLocation
                {
                    ID = backupLocation.Id,
                    Description = backupLocation.Description,
                    Credential = new ConfigDto.NetworkCredential(backupLocation.CredentialId, backupLocation.Username, backupLocation.Password, backupLocation.Domain),
                    FreeSpace = backupLocation.FreeSpace,
                    Size = backupLocation.Size,
                    UncPath = backupLocation.UncPath
                };
            }
            return backupLoc;
        }

        public static List<OsContractData.Dto.DriveExplorerNodeBrief> MapDirectoryInfoToNodeBrief(
            List<LannotoDirectoryInfo> entities)
        {
            // A null list throws here; an empty list gives an empty result.
            return entities.Select(MapDirectoryInfoToNodeBrief).ToList();
        }

        public static OsContractData.Dto.DriveExplorerNodeBrief MapDirectoryInfoToNodeBrief(LannotoDirectoryInfo entity)
        {
            // Every node produced here is typed as a file-system directory, stored as its integer
            // value.
            const StructureNodeType nodeType = StructureNodeType.FileSystemDirectory;
            return new OsContractData.Dto.DriveExplorerNodeBrief
            {
                Id = entity.DirectoryFullPath.Replace('\\', '^'),
                Text = entity.DirectoryName,
                OriginalText = entity.DirectoryName,
                NodeType = (int)nodeType,
                Parent = string.Empty,
                Icon = "fa-lg fa fa-folder",
                DirectoryFullPath = entity.DirectoryFullPath.Substring(3),
                HasChildDirectories = entity.HasChildDirectories,
                HasFiles = entity.HasFiles,
                Children = entity.HasChildDirectories,
                State = new OsContractData.Dto.StructureNodeStateBrief
                {
                    Disabled = false
                }
            };
        }
    }
}
