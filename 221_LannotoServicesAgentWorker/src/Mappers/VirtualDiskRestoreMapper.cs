/*
 * Converts lists of mounted-drive status records in both directions between the internal type and
 * its DTO. A null list becomes an empty list in either direction. Between the two types, the iSCSI
 * session GUID is written as a string and parsed back, and the mount status is cast between enum
 * and int. DriveLetters is normalised to an empty list only when going to the DTO.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using Lannoto.Contracts.Dto;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class VirtualDiskRestoreMapper
    {
        /// <summary>
        /// An extension method on the list. Each status is copied field by field into a new brief.
        /// </summary>
        public static List<MountedDriveStatusBrief> ToBrief(this List<MountedDriveStatus> mountedDriveStatuses)
        {
            if (mountedDriveStatuses == null)
            {
                return new List<MountedDriveStatusBrief>();
            }

            return mountedDriveStatuses.Select(x => new MountedDriveStatusBrief()
            {
                IscsiSessionGuid = x.IscsiSessionGuid.ToString(),
                MountStatus = (int)x.Status,
                VirtualDiskIdentifier = x.VirtualDiskIdentifier,
                VirtualMachineClusterId = x.VirtualMachineClusterId,
                VirtualMachineHostId = x.VirtualMachineHostId,
                VirtualMachineId = x.VirtualMachineId,
                VirtualMachineSystemId = x.VirtualMachineSystemId,
                ErrorMessage = x.ErrorMessage,
                DriveLetters = x.DriveLetters ?? new List<string>(),
                HostLabel = x.HostLabel,
                MountedDiskId = x.MountedDiskId,
                PlatformFilename = x.PlatformFilename,
                VirtualMachineName = x.VirtualMachineName,
                HostId = x.HostID
            }).ToList();
        }

        /// <summary>
        /// A null input gives an empty list. DriveLetters is passed through as-is and may be null.
        /// </summary>
        public static List<MountedDriveStatus> FromBrief(List<MountedDriveStatusBrief> mountedDriveStatusBriefs)
        {
            if (mountedDriveStatusBriefs == null)
            {
                return new List<MountedDriveStatus>();
            }

            return mountedDriveStatusBriefs.Select(x =>
            {
                // The Guid constructor throws on a null or malformed string, which stops the whole
                // conversion.
                var iscsiSessionGuid = new Guid(x.IscsiSessionGuid);

                return new MountedDriveStatus()
                {
                    IscsiSessionGuid = iscsiSessionGuid,
                    Status = (Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore.MountStatus)x.MountStatus,
                    VirtualDiskIdentifier = x.VirtualDiskIdentifier,
                    VirtualMachineClusterId = x.VirtualMachineClusterId,
                    VirtualMachineHostId = x.VirtualMachineHostId,
                    VirtualMachineId = x.VirtualMachineId,
                    VirtualMachineSystemId = x.VirtualMachineSystemId,
                    ErrorMessage = x.ErrorMessage,
                    DriveLetters = x.DriveLetters,
                    HostLabel = x.HostLabel,
                    MountedDiskId = x.MountedDiskId,
                    PlatformFilename = x.PlatformFilename,
                    VirtualMachineName = x.VirtualMachineName,
                    HostID = x.HostId
                };
            }).ToList();
        }
    }
}
