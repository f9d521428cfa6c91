/*
 * Turns volume data recorded by the Windows agent into the cloud's restorable-disk records. It
 * also reduces restorable disks back to the plain list of volume names a restore request uses. The
 * per-volume conversion uses the two enum translators at the end of the class for drive type and
 * file-system type, and the list conversion feeds each matching element through it. Lists map to
 * lists with null entries skipped, and a null list maps to null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using FileSystemType = WelleRix.Contracts.Dto.Enums.Common.FileSystemType;
using DriveTypes = WelleRix.Contracts.Dto.Enums.Common.DriveTypes;
using WADriveTypes = Lannoto.WindowsAgent.Contracts.Data.Hardware.DriveTypes;
using WAFileSystemType = Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem.FileSystemType;
using WAVolumeDetails = Lannoto.WindowsAgent.Contracts.Data.Hardware.VolumeDetails;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    [ExcludeFromCodeCoverage]
    public static class PhysicalServerRestorableDiskMapper
    {
        /// <summary>
        /// Converts from bVolumeDetails class to PhysicalServerRestorableDisk class
        /// </summary>
        /// <param name="volumeDetails">bVolumeDetails class</param>
        /// <returns>PhysicalServerRestorableDisk class</returns>
        public static PhysicalServerRestorableDisk ToPhysicalServerRestorableDisk(this WAVolumeDetails volumeDetails)
        {
            if (volumeDetails == null)
            {
                return null;
            }

            return new PhysicalServerRestorableDisk
            {
                FreeSpace = volumeDetails.FreeSpace,
                BlockSize = volumeDetails.BlockSize,
                VolumeName = volumeDetails.VolumeName,
                DriveLetter = volumeDetails.DriveLetter,
                IsSystemVolume = volumeDetails.IsSystemVolume,
                DriveType = volumeDetails.DriveType.ToDriveType(),
                OriginalSize = volumeDetails.ActualVolumeCapacity,
                ActualVolumeCapacity = volumeDetails.ActualVolumeCapacity,
                FileSystemType = volumeDetails.FileSystemType.ToFileSystemType()
            };
        }

        /// <summary>
        /// Converts from bVolumeDetails class to PhysicalServerRestorableDisk class
        /// </summary>
        /// <param name="volumeDetailsList">List of bVolumeDetails</param>
        /// <returns>List of PhysicalServerRestorableDisk</returns>
        public static List<PhysicalServerRestorableDisk> ToPhysicalServerRestorableDiskList(
            this List<SavedVolumeDetails> volumeDetailsList)
        {
            if (volumeDetailsList == null)
            {
                return null;
            }

            var diskList = new List<PhysicalServerRestorableDisk>();
            foreach (var volumeDetails in volumeDetailsList)
            {
                // Only elements that are WAVolumeDetails are converted. Null entries and any other
                // SavedVolumeDetails type fail the pattern and are left out, so the result can be
                // shorter than the input.
                if (volumeDetails is WAVolumeDetails wavolumeDetails)
                {
                    var physicalServerRestorableDisk = ToPhysicalServerRestorableDisk(wavolumeDetails);
                    diskList.Add(physicalServerRestorableDisk);
                }

            }

            return diskList;

        }

        /// <summary>
        /// Converts from PhysicalServerRestorableDisk class to bVolumeList
        /// </summary>
        /// <param name="physicalServerRestorableDiskList">List of PhysicalServerRestorableDisk</param>
        /// <returns>List of bVolumeList</returns>
        public static List<string> ToVolumeList(
            this List<PhysicalServerRestorableDisk> physicalServerRestorableDiskList)
        {
            if (physicalServerRestorableDiskList == null)
            {
                return null;
            }

            var diskList = new List<string>();
            foreach (var volumeDetails in physicalServerRestorableDiskList)
            {
                // Every element already has this type, so the pattern only screens out null
                // entries. Each kept disk contributes its VolumeName, which may itself be null.
                if (volumeDetails is PhysicalServerRestorableDisk bvolumeDetails)
                {
                    var physicalServerRestorableDisk = bvolumeDetails.VolumeName;
                    diskList.Add(physicalServerRestorableDisk);
                }

            }

            return diskList;

        }

        public static DriveTypes ToDriveType(this WADriveTypes driveType)
        {
            // Each agent drive type maps to the cloud value of the same name. Any value not
            // listed, such as an out-of-range cast, becomes Unknown.
            switch (driveType)
            {
                case WADriveTypes.CdRom:
                    return DriveTypes.CdRom;

                case WADriveTypes.LocalDisk:
                    return DriveTypes.LocalDisk;

                case WADriveTypes.RamDisk:
                    return DriveTypes.RamDisk;

                case WADriveTypes.NetworkDrive:
                    return DriveTypes.NetworkDrive;

                case WADriveTypes.RemovableDisk:
                    return DriveTypes.RemovableDisk;

                case WADriveTypes.Unknown:
                    return DriveTypes.Unknown;

                default:
                    return DriveTypes.Unknown;
            }
        }

        public static FileSystemType ToFileSystemType(this WAFileSystemType fileSystemType)
        {
            // Only Exfat, FAT32 and NTFS have cloud counterparts, with Exfat becoming ExFAT; every
            // other agent file-system type becomes Unknown.
            switch (fileSystemType)
            {
                case WAFileSystemType.Exfat:
                    return FileSystemType.ExFAT;

                case WAFileSystemType.FAT32:
                    return FileSystemType.FAT32;

                case WAFileSystemType.NTFS:
                    return FileSystemType.NTFS;

                default:
                    return FileSystemType.Unknown;

            }
        }
    }
}
