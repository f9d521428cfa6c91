/*
 * Converts restore data between the API brief types and the agent data types in both directions.
 * The brief-to-agent methods build RestorableServerDetails with its realm list, and build the
 * RestoreDetails request, whose extra fields depend on the restore type. The API Mappers region
 * goes the other way, turning server details, realms and disk-volume pairs into briefs.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Restore;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System.Collections.Generic;
using System.Linq;
using Volume = Lannoto.PhysicalBackup.Contracts.Data.Api.Restore.VolumeDetailsBrief;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class RestoreMapper
    {
        /// <summary>
        /// Null gives null. Realms go through ToRealms, so a null realm list becomes an empty one.
        /// LatestVersion is not carried in this direction, although the reverse mapper sets it.
        /// </summary>
        public static RestorableServerDetails ToRestorableServerDetails(this RestorableServerDetailsBrief restorableServer)
        {
            if (restorableServer == null)
            {
                return null;
            }

            return new RestorableServerDetails()
            {
                MachineName = restorableServer.ServerName,
                RealmDetailsList = restorableServer.Realms.ToRealms()
            };
        }

        /// <summary>
        /// Null input yields an empty list. IsNewEncryptionKeyNeeded copies IsEncrypted, so every
        /// encrypted realm is marked as needing a key to be entered.
        /// </summary>
        public static List<RestorableRealmDetails> ToRealms(this List<RestorableRealmsBrief> restoreRealms)
        {
            var restoreableRealms = new List<RestorableRealmDetails>();
            if (restoreRealms != null)
            {
                foreach (var realm in restoreRealms)
                {
                    var detailsRealm = new RestorableRealmDetails()
                    {
                        EntityDetails = realm.EntityDetails,
                        IsEncrypted = realm.IsEncrypted,
                        IsNewEncryptionKeyNeeded = realm.IsEncrypted,
                    };

                    restoreableRealms.Add(detailsRealm);
                }
            }
            return restoreableRealms;
        }

        /// <summary>
        /// Returns a list of volume details for the disk results
        /// </summary>
        /// <param name="dictionary">Disk results with their saved volumes</param>
        public static List<RestorableDiskResultBrief> ToDictionaryDiskResultBrief(this Dictionary<DiskResult, List<SavedVolumeDetails>> dictionary)
        {
            // Unlike ToRealms, a null dictionary gives null. The result is flat, with one entry
            // per saved volume paired with its disk. For example, a disk with two volumes and
            // another with one give three entries, the first disk's identifier appearing twice, in
            // dictionary enumeration order.
            if (dictionary == null)
            {
                return null;
            }

            var volumes = new List<RestorableDiskResultBrief>();

            foreach (var result in dictionary)
            {
                foreach (var volume in result.Value)
                {
                    volumes.Add(result.Key.ToRestorableDiskResult(volume));
                }
            }
            return volumes;
        }

        /// <summary>
        /// DriveType is cast between the two enums by numeric value, so the mapping holds only
        /// while the numeric values of the two enums line up.
        /// </summary>
        public static VolumeDetailsBrief ToVolumeDetailsBrief(this VolumeDetails volumeDetails)
        {
            if (volumeDetails == null)
            {
                return null;
            }

            return new Volume()
            {
                VolumeName = volumeDetails.VolumeName,
                FileSystemType = volumeDetails.FileSystemType,
                DriveType = (Contracts.Data.DriveTypes)volumeDetails.DriveType,
                ActualVolumeCapacity = volumeDetails.ActualVolumeCapacity,
                DriveLetter = volumeDetails.DriveLetter,
                FreeSpace = volumeDetails.FreeSpace,
                BlockSize = volumeDetails.BlockSize,
                IsSystemVolume = volumeDetails.IsSystemVolume,
            };
        }

        /// <summary>
        /// Maps an api restore object to restore details for the agent
        /// </summary>
        public static RestoreDetails ToRestoreDetails(this RestoreDetailsBrief restore)
        {
            if (restore == null)
            {
                return null;
            }

            // BackupLocation goes through ToLocationDetails. The version, key, encryption flag and
            // entity fields all come from RestoreVersion.
            var restoreDetails = new RestoreDetails()
            {
                RestoreType = restore.RestoreType,
                EncryptionKey = restore.RestoreVersion.EncryptionKey,
                IsEncrypted = restore.RestoreVersion.IsEncrypted,
                RestoreVersion = restore.RestoreVersion.Version,
                EntityDetails = restore.RestoreVersion.EntityDetails,
                BackupLocation = restore.BackupLocation.ToLocationDetails()
            };

            // Only VirtualMachine and VHD restores fill extra fields. For any other type,
            // HostDetails, VirtualMachineSettings and RestoreDrives stay as the constructor left
            // them.
            switch (restore.RestoreType)
            {
                case Contracts.Data.Api.RestoreType.VirtualMachine:
                    {
                        restoreDetails.HostDetails = HostMappers.ToHostDetails(restore.HostDetails);
                        restoreDetails.VirtualMachineSettings = restore.VirtualMachineSettings.ToVirtualMachineSettings();
                        break;
                    }
                case Contracts.Data.Api.RestoreType.VHD:
                    {
                        restoreDetails.RestoreDrives = new RestoreDrive()
                        {
                            Location = restore.RestoreDrives.Location.ToLocationDetails()
                        };
                        // Only each drive's VolumeName is copied into the agent's drive list; the
                        // brief's other volume fields are dropped.
                        foreach (var disk in restore.RestoreDrives.RestoreDrives)
                        {
                            restoreDetails.RestoreDrives.RestoreDrives.Add(disk.VolumeName);
                        }
                        break;
                    }
            }

            return restoreDetails;
        }

        #region API Mappers
        /// <summary>
        /// Agent-to-API direction: each realm is converted through ToRestoreableRealm, and
        /// LatestVersion is carried across.
        /// </summary>
        public static RestorableServerDetailsBrief ToRestorableServerDetails(this RestorableServerDetails serverDetails)
        {
            if (serverDetails == null)
            {
                return null;
            }

            return new RestorableServerDetailsBrief()
            {
                ServerName = serverDetails.MachineName,
                Realms = serverDetails.RealmDetailsList.Select(s => s.ToRestoreableRealm()).ToList(),
                LatestVersion = serverDetails.LatestVersion
            };
        }

        /// <summary>
        /// RequireEncryptionKey mirrors IsEncrypted, so the API asks for a key on every encrypted
        /// realm.
        /// </summary>
        public static RestorableRealmsBrief ToRestoreableRealm(this RestorableRealmDetails realmDetails)
        {
            return new RestorableRealmsBrief()
            {
                IsEncrypted = realmDetails.IsEncrypted,
                EntityDetails = realmDetails.EntityDetails,
                RequireEncryptionKey = realmDetails.IsEncrypted
            };
        }

        public static RestorableDiskResultBrief ToRestorableDiskResult(this DiskResult diskResult, VolumeDetails volumeDetails)
        {
            if (diskResult == null)
            {
                return null;
            }

            //No drive letter - no boundaries
            if (string.IsNullOrEmpty(volumeDetails.DriveLetter))
            {
                // The placeholder is written into the passed VolumeDetails itself. The caller's
                // object, such as the dictionary value used by ToDictionaryDiskResultBrief,
                // therefore shows it afterwards too.
                volumeDetails.DriveLetter = "Unnamed Volume";
            }

            // OriginalSize and ActualVolumeCapacity both take the volume's ActualVolumeCapacity.
            // Id is the disk identifier, which is shared by every volume of the same disk.
            var restorableDiskResultBrief = new RestorableDiskResultBrief()
            {
                Id = diskResult.DiskIdentifier,
                OriginalSize = volumeDetails.ActualVolumeCapacity,
                VolumeName = volumeDetails.VolumeName,
                FileSystemType = volumeDetails.FileSystemType,
                DriveType = (Contracts.Data.DriveTypes)volumeDetails.DriveType,
                ActualVolumeCapacity = volumeDetails.ActualVolumeCapacity,
                DriveLetter = volumeDetails.DriveLetter,
                FreeSpace = volumeDetails.FreeSpace,
                BlockSize = volumeDetails.BlockSize,
                IsSystemVolume = volumeDetails.IsSystemVolume,
            };

            return restorableDiskResultBrief;
        }

        /// <summary>
        /// Null gives null. LocationType is always Server, ServerAddress becomes Path and
        /// TransmitPort becomes DataPort. Only the username and password go into the credentials,
        /// so Domain is left unset.
        /// </summary>
        public static LocationDetails ToLocationDetails(this OffsiteServerLocationDetails offsiteServerLocationDetails)
        {
            if (offsiteServerLocationDetails == null)
            {
                return null;
            }
            return new LocationDetails()
            {
                Path = offsiteServerLocationDetails.ServerAddress,
                DataPort = offsiteServerLocationDetails.TransmitPort,
                ControlPort = offsiteServerLocationDetails.ControlPort,
                LocationType = WindowsAgent.Contracts.Data.LocationType.Server,
                NetworkCredentials = new LoginCredentials()
                {
                    Password = offsiteServerLocationDetails.Password,
                    Username = offsiteServerLocationDetails.Username
                }
            };
        }
        #endregion
    }
}
