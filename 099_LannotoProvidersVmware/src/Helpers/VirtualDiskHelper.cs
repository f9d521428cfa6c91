/*
 * Converts vSphere virtual disk devices into the application's own disk records, taking file path
 * and UUID from the backing when it is a flat version 2 or SE sparse backing.
 */
using System.Collections.Generic;
using Vim25Api;
using Lannoto.Contracts.Data.HostManagement;
using Newtonsoft.Json;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Vmware.Helpers
{
    public static class VirtualDiskHelper
    {
        public static List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> ConvertToLannotoVirtualDisks(IEnumerable<Vim25Api.VirtualDisk> disks)
        {
            var lannotoDisks = new List<Lannoto.Contracts.Data.HostManagement.VirtualDisk>();

            // Output order follows input order, minus any skipped disks.
            foreach (var disk in disks)
            {
                var backingInfo = disk.backing;
                var path = string.Empty;
                var uuid = string.Empty;

                if (backingInfo is VirtualDiskFlatVer2BackingInfo)
                {
                    var diskBacking = (VirtualDiskFlatVer2BackingInfo)backingInfo;
                    path = diskBacking.fileName;
                    uuid = diskBacking.uuid;
                }
                else if (backingInfo is VirtualDiskSeSparseBackingInfo)
                {
                    var diskBacking = (VirtualDiskSeSparseBackingInfo)backingInfo;
                    path = diskBacking.fileName;
                    uuid = diskBacking.uuid;
                }
                else if (backingInfo is VirtualDiskRawDiskMappingVer1BackingInfo)
                {
                    // Raw disk mapping disks produce no record at all, so two input disks with one
                    // of them an RDM yield a one-item list.
                    continue;
                }

                // Backings of any other type still produce a record, with empty path and ID; the
                // two numbers are copied from the device's controllerKey and key.
                lannotoDisks.Add(new Lannoto.Contracts.Data.HostManagement.VirtualDisk
                {
                    Label = disk.deviceInfo.label,
                    ID = uuid,
                    ControllerNumber = disk.controllerKey,
                    DriveNumber = disk.key,
                    DrivePath = path
                });
            }
            return lannotoDisks;
        }
    }
}
