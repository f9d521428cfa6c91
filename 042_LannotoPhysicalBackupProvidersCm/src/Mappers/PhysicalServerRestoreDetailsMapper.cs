/*
 * Translates a physical-server restore request from the SDK contract types into the backup
 * provider's RestoreDetails. ToRestoreDetails is the entry point. It converts the target backup
 * location once and hands it to both ToRestoreDrive and ToVirtualMachineSettings, so drives and VM
 * settings share one target, while the source location becomes BackupLocation. Version, encryption
 * flag and key come from BackupVersion, credentials come through ToHostDetails, and the restore
 * kind comes through ToRestoreType. Null inputs map to null, except the disk list, which still
 * yields a RestoreDrive carrying the location.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using BRestoreType = Lannoto.PhysicalBackup.Contracts.Data.Api.RestoreType;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    [ExcludeFromCodeCoverage]
    public static class PhysicalServerRestoreDetailsMapper
    {
        /// <summary>
        /// Converts from PhysicalServerRestoreDetails class to BRestoreDetails class
        /// </summary>
        /// <param name="physicalServerRestoreDetails">PhysicalServerRestoreDetails</param>
        /// <returns>BRestoreDetails class</returns>
        public static RestoreDetails ToRestoreDetails(this PhysicalServerRestoreDetails physicalServerRestoreDetails)
        {
            // Only the outer object is checked here. BackupVersion is dereferenced directly below,
            // so a request without it throws NullReferenceException instead of returning null.
            if (physicalServerRestoreDetails == null)
            {
                return null;
            }

            // The same LocationDetails reference is passed to both the drive mapping and the VM
            // mapping, so both point at one target location.
            var bLocationDetails = physicalServerRestoreDetails.TargetBackupLocation.ToLocationDetails();

            var retVal = new RestoreDetails
            {
                EntityDetails = physicalServerRestoreDetails.BackupVersion.RealmId.ToString(),
                RestoreVersion = physicalServerRestoreDetails.BackupVersion.Version,
                IsEncrypted = physicalServerRestoreDetails.BackupVersion.IsEncrypted,
                HostDetails = physicalServerRestoreDetails.HostDetails.ToHostDetails(),
                EncryptionKey = physicalServerRestoreDetails.BackupVersion.EncryptionKey,
                RestoreType = ToRestoreType(physicalServerRestoreDetails.PhysicalServerRestoreType),
                BackupLocation = physicalServerRestoreDetails.SourceBackupLocation.ToLocationDetails(),
                RestoreDrives = ToRestoreDrive(physicalServerRestoreDetails.RestorableDisks, bLocationDetails),
                VirtualMachineSettings =
                    ToVirtualMachineSettings(physicalServerRestoreDetails.VirtualMachineRestoreDetails, bLocationDetails)
            };

            // VM restores drop the drive list that was built above, so every disk is restored into
            // the new VM; disk restores keep it for their drives and target location.
            if (retVal.RestoreType == BRestoreType.VirtualMachine)
            {
                retVal.RestoreDrives = null;
            }
            return retVal;


        }

        /// <summary>
        /// Converts from PhysicalServerRestorableDisk list to bRestoreDrive class
        /// </summary>
        /// <param name="physicalServerRestorableDiskList">PhysicalServerRestorableDisk</param>
        /// <param name="locationDetails">Restore target location</param>
        /// <returns>bRestoreDrive</returns>
        public static RestoreDrive ToRestoreDrive(
            this List<PhysicalServerRestorableDisk> physicalServerRestorableDiskList, LocationDetails locationDetails)
        {
            // A null disk list still produces a RestoreDrive with only Location set. For example,
            // a VHD request with no disks gives RestoreDrive { Location = target }, and its
            // RestoreDrives list stays unset.
            if (physicalServerRestorableDiskList == null)
            {
                return new RestoreDrive()
                {
                    Location = locationDetails
                };
            }

            return new RestoreDrive
            {
                RestoreDrives = physicalServerRestorableDiskList.ToVolumeList(),
                Location = locationDetails,
            };
        }

        /// <summary>
        /// Converts from PhysicalServerVirtualMachineRestoreDetails class to bVirtualMachineSettings class
        /// </summary>
        /// <param name="virtualMachineRestoreDetails">PhysicalServerVirtualMachineRestoreDetails</param>
        /// <param name="locationDetails">Restore target location</param>
        /// <returns>bRestoreDetailsVirtualMachineSettings</returns>
        public static VirtualMachineSettings ToVirtualMachineSettings(
            this PhysicalServerVirtualMachineRestoreDetails virtualMachineRestoreDetails,
            LocationDetails locationDetails)
        {
            // Returns null when the request has no VM details, as in a VHD restore, so
            // VirtualMachineSettings is left null.
            if (virtualMachineRestoreDetails == null)
            {
                return null;
            }

            return new VirtualMachineSettings
            {
                Location = locationDetails,
                Ram = virtualMachineRestoreDetails.RamSize,
                Name = virtualMachineRestoreDetails.VirtualMachineName,
                DisableNic = virtualMachineRestoreDetails.DisableNetworkCard
            };
        }

        /// <summary>
        /// Converts PhysicalServerRestoreType to BRestoreType 
        /// </summary>
        /// <param name="physicalServerRestoreType">Cloud restore type</param>
        /// <returns>BRestoreType</returns>
        public static BRestoreType ToRestoreType(this PhysicalServerRestoreType physicalServerRestoreType)
        {
            // Only VHD and VirtualMachine have counterparts; any other value maps to Unknown.
            // ToRestoreDetails clears the drives only for VirtualMachine, so a restore mapped to
            // Unknown keeps its drive list.
            switch (physicalServerRestoreType)
            {
                case PhysicalServerRestoreType.VHD:
                    return BRestoreType.VHD;

                case PhysicalServerRestoreType.VirtualMachine:
                    return BRestoreType.VirtualMachine;

                default:
                    return BRestoreType.Unknown;
            }
        }

        /// <summary>
        /// Flattens the SDK host fields into HostDetails with nested LoginCredentials, copying
        /// username, domain and password as given. A null input returns null, so
        /// RestoreDetails.HostDetails is null when the request has no host.
        /// </summary>
        public static HostDetails ToHostDetails(
            this PhysicalServerHostDetails physicalServerHostDetails)
        {
            if (physicalServerHostDetails == null)
            {
                return null;
            }

            return new HostDetails()
            {
                Credentials = new LoginCredentials()
                {
                    Username = physicalServerHostDetails.Username,
                    Domain = physicalServerHostDetails.Domain,
                    Password = physicalServerHostDetails.Password
                },
                ServerAddress = physicalServerHostDetails.ServerAddress
            };
        }
    }
}
