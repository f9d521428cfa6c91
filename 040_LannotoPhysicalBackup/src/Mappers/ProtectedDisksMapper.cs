using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.PhysicalBackup.Mappers
{
    /// <summary>
    /// Provides mapping to and from ProtectedDisksBrief so that we convert it to database friendly format that the
    /// main service is expecting.
    /// </summary>
    public static class ProtectedDisksMapper
    {
        /// <summary>
        /// A null input yields an empty brief rather than null, so callers can read its properties
        /// without a null check.
        /// </summary>
        public static ProtectedDisksBrief ToProtectedDisksBrief(this ProtectedDisksInfo protection)
        {
            if (protection == null)
            {
                return new ProtectedDisksBrief();
            }

            return new ProtectedDisksBrief
            {
                BackupAllDisks = protection.AllDisksBackedUp,
                DisksToBackup = ToProtectDisksBrief(protection.ProtectedDisks)
            };
        }

        /// <summary>
        /// Never returns null: a null list gives an empty list. Each disk is mapped with its
        /// DeviceId as both Id and Name, then the result is sorted by Id.
        /// </summary>
        public static List<ProtectDiskBrief> ToProtectDisksBrief(this List<ProtectedDisk> disks)
        {
            List<ProtectDiskBrief> protectDiskBrief = new List<ProtectDiskBrief>();
            if (disks == null)
            {
                return protectDiskBrief;
            }

            foreach (var disk in disks)
            {
                protectDiskBrief.Add(ToProtectDiskBrief(disk));
            }

            // Order the disks by id so that the disks are listed in the dialog in the same order as they are listed in the
            // system ie /dev/sda1, /dev/sda2 etc rather then randomly.
            var orderedDisks = protectDiskBrief.OrderBy(o => o.Id).ToList();

            return orderedDisks;
        }

        /// <summary>
        /// Throws on a null disk, because no null check is made before reading its properties.
        /// </summary>
        public static ProtectDiskBrief ToProtectDiskBrief(this ProtectedDisk disk)
        {
            return new ProtectDiskBrief
            {
                IsProtected = disk.IsProtected,
                Id = disk.DeviceId,
                Description = disk.Description,
                FileSystem = disk.FileSystem,
                FreeSpace = disk.FreeSpace,
                DiskSize = disk.DiskSize,
                VolumeId = disk.VolumeId,
                VolumeName = disk.VolumeName,
                VolumeSerialNumber = disk.VolumeSerialNumber,
                Name = disk.DeviceId,
                IsSupported = disk.IsSupported,
                IsSystemVolume = disk.IsSystemVolume
            };
        }

        /// <summary>
        /// Only volumes flagged IsProtected reach the service, and they go by VolumeId rather than
        /// by device id. A null DisksToBackup on the brief throws here.
        /// </summary>
        public static ProtectedDisks ToProtectedDisks(this ProtectedDisksBrief protection)
        {
            if (protection == null)
            {
                return new ProtectedDisks();
            }

            return new ProtectedDisks
            {
                BackupAllDisks = protection.BackupAllDisks,
                DisksToBackup = protection.DisksToBackup
                                          .Where(w => w.IsProtected)
                                          .Select(s => s.VolumeId)
                                          .ToList()
            };
        }
    }
}
