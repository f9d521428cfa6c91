/*
 * Probes drives \\.\PHYSICALDRIVE0 to 63 and parses the IOCTL output buffers for each drive's
 * geometry and partition table, then walks the system's volume list and attaches each volume to
 * the disks its extents lie on. PrepareDiskLayout combines both into a per-disk map of areas keyed
 * by byte offset. The gaps between non-spanned volumes are filled with raw areas, and the volume
 * areas that qualify are then snapshotted together. GetGlobalStream is meant to run on that
 * prepared layout: it opens each snapshot into its area's InternalStream and wraps the disk in a
 * DiskStream that reads through those areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.WindowsAgent.Providers.DiskContents
{
    /// <summary>
    /// Lists the machine's disks, partitions and volumes, snapshots the volumes of a backup and
    /// presents each disk as one stream that reads volumes from their snapshots.
    /// </summary>
    public class DiskContentsProvider : IDiskContents
    {
        /// <summary>
        /// Upper bound on the drive numbers probed, so a drive numbered 64 or above is never
        /// listed; gaps below it are tolerated because failed opens are skipped.
        /// </summary>
        private const int MaxDisks = 64;

        private readonly IVssProvider vssProvider;
        private readonly IFolderPaths folderPaths;
        private readonly ITraceSource logger;
        /// <summary>
        /// Gets one message per volume that had to be read live; the shown code only appends to it,
        /// so messages from repeated PrepareDiskLayout calls on one instance accumulate.
        /// </summary>
        private readonly List<string> warnings = new List<string>();

        public DiskContentsProvider(IVssProvider vssProvider, IFolderPaths folderPaths, ITraceSource logger)
        {
            this.vssProvider = vssProvider;
            this.folderPaths = folderPaths;
            this.logger = logger;
        }

        public Dictionary<PhysicalDisk, List<PartitionDetails>> GetDisksAndPartitions()
        {
            var result = new Dictionary<PhysicalDisk, List<PartitionDetails>>();
            for (int index = 0; index < MaxDisks; index++)
            {
                string deviceId = $@"\\.\PHYSICALDRIVE{index}";
                SafeFileHandle handle;
                try
                {
                    // Access 0 opens the device handle for the IOCTL queries below only, without
                    // asking for read access.
                    handle = NativeMethods.Open(deviceId, 0);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // A number whose open fails with Win32Exception is skipped and the loop keeps
                    // probing higher numbers.
                    continue;
                }

                using (handle)
                {
                    // DISK_GEOMETRY_EX: BytesPerSector at 20, DiskSize at 24.
                    var geometry = NativeMethods.Query(handle, NativeMethods.IoctlDiskGetDriveGeometryEx);
                    // Index and Tag are strings, and other methods find disks by comparing Index
                    // with a number's ToString, e.g. drive 3 is matched as "3".
                    var disk = new PhysicalDisk
                    {
                        DeviceId = deviceId,
                        Index = index.ToString(),
                        BytesPerSector = BitConverter.ToUInt32(geometry, 20).ToString(),
                        Size = BitConverter.ToInt64(geometry, 24).ToString(),
                        MediaType = BitConverter.ToInt32(geometry, 8) == 12 ? "Fixed hard disk media" : "Removable media",
                        Tag = deviceId
                    };
                    // The arguments are evaluated before Add, so ReadPartitions has already set
                    // disk.Signature when the disk becomes a key.
                    result.Add(disk, ReadPartitions(handle, disk, index));
                }
            }

            logger.Info($"Found {result.Count} disks.", this);
            return result;
        }

        public Dictionary<PhysicalDisk, List<VolumeDetails>> GetVolumeDetails(bool allowAllVolumes)
        {
            // Re-probes every disk through GetDisksAndPartitions, and each disk gets a list even
            // if no volume lands on it.
            var disks = GetDisksAndPartitions().Keys.ToList();
            var result = disks.ToDictionary(d => d, d => new List<VolumeDetails>());

            var name = new StringBuilder(1024);
            // The same builder is refilled by every FindNextVolume call, so each name is copied
            // out at the top of the loop.
            IntPtr find = NativeMethods.FindFirstVolume(name, name.Capacity);
            // INVALID_HANDLE_VALUE means no volume could be enumerated; the disks are then
            // returned with empty lists.
            if (find == new IntPtr(-1))
            {
                return result;
            }

            try
            {
                do
                {
                    string volumeName = name.ToString();
                    var extents = GetVolumeExtents(volumeName);
                    if (extents.Count == 0)
                    {
                        // A continue in a do-while jumps to the while condition, so the next
                        // volume is still fetched.
                        continue;
                    }

                    var volume = ReadVolume(volumeName, extents);
                    // Only fixed NTFS volumes are offered unless every volume is asked for.
                    if (!allowAllVolumes && (volume.FileSystemType != FileSystem.FileSystemType.NTFS
                                             || volume.DriveType != DriveTypes.LocalDisk))
                    {
                        continue;
                    }

                    // A spanned volume is added to each disk it has an extent on; Distinct stops a
                    // volume with two extents on one disk from being added twice.
                    foreach (var diskNumber in extents.Select(e => e.Disk).Distinct())
                    {
                        // An extent on a drive the probe did not list, such as number 64 or one
                        // that failed to open, is dropped.
                        var disk = disks.FirstOrDefault(d => d.Index == diskNumber.ToString());
                        if (disk != null)
                        {
                            result[disk].Add(volume);
                        }
                    }
                }
                while (NativeMethods.FindNextVolume(find, name, name.Capacity));
            }
            finally
            {
                NativeMethods.FindVolumeClose(find);
            }

            return result;
        }

        public MachineLayout PrepareDiskLayout(List<PhysicalDisk> disks, List<string> excludedVolumes)
        {
            excludedVolumes = excludedVolumes ?? new List<string>();
            var partitions = GetDisksAndPartitions();
            // Passing true keeps non-NTFS and non-fixed volumes as volume areas instead of letting
            // their bytes fall into raw space.
            var volumes = GetVolumeDetails(true);
            var layout = new MachineLayout();

            foreach (var disk in disks)
            {
                var diskLayout = new PhysicalDiskLayout(disk);
                // A disk the probe no longer finds gets no partition details and no volumes, so it
                // becomes one raw area.
                diskLayout.PartitionDetails = partitions.FirstOrDefault(p => p.Key.Index == disk.Index).Value
                                              ?? new List<PartitionDetails>();
                // disk.Size must parse as a long; an unparsable string throws FormatException.
                long diskSize = long.Parse(disk.Size);
                long position = 0;

                var diskVolumes = volumes.FirstOrDefault(v => v.Key.Index == disk.Index).Value ?? new List<VolumeDetails>();
                // Ordering by offset lets position trail the end of the previous volume, so each
                // gap becomes a raw area; on a 500 MiB disk with volumes at 1 MiB (100 MiB) and
                // 200 MiB (50 MiB) the areas are raw 0–1, volume, raw 101–200, volume, raw 250–500
                // MiB.
                foreach (var volume in diskVolumes.Where(v => !v.IsSpannedVolume).OrderBy(v => v.StartingOffset))
                {
                    AddRawArea(diskLayout, position, volume.StartingOffset);
                    bool excluded = excludedVolumes.Contains(volume.VolumeName);
                    // Add throws ArgumentException if two volumes on one disk report the same
                    // starting offset.
                    diskLayout.DiskAreaDetails.Add(volume.StartingOffset, new DiskAreaDetails
                    {
                        VolumeName = volume.VolumeName,
                        VolumeDetails = volume,
                        Length = volume.ActualVolumeCapacity,
                        VolumeRanges = new SortedList<long, long> { { 0, volume.ActualVolumeCapacity } },
                        TotalUsedBytes = excluded ? 0 : volume.ActualVolumeCapacity - volume.FreeSpace,
                        VssSupported = !excluded && volume.FileSystemType == FileSystem.FileSystemType.NTFS
                    });
                    position = volume.StartingOffset + volume.ActualVolumeCapacity;
                }

                // Spanned volumes and unpartitioned space are read raw from the disk.
                AddRawArea(diskLayout, position, diskSize);
                // Add throws if the same disk index is passed twice.
                layout.PhysicalDisks.Add(int.Parse(disk.Index), diskLayout);
            }

            // Snapshots are requested once all disks are laid out, so every qualifying volume goes
            // into one snapshot set.
            TakeSnapshots(layout);
            return layout;
        }

        public Stream GetGlobalStream(string deviceId, int sectorSize, SortedList<long, DiskAreaDetails> diskLayout,
            List<string> excludedVolumes, bool sequentialScan)
        {
            uint flags = sequentialScan ? NativeMethods.FileFlagSequentialScan : 0;
            // Only areas with a snapshot and no open stream are opened, so a later call on the
            // same layout reuses streams already open.
            foreach (var area in diskLayout.Values.Where(a => a.ShadowCopyDetails != null && a.InternalStream == null))
            {
                var snapshot = NativeMethods.Open(area.ShadowCopyDetails.VssSourcePath, NativeMethods.GenericRead, flags);
                area.InternalStream = new FileStream(snapshot, FileAccess.Read, 0);
            }

            // The raw disk is opened with the same flags; the returned DiskStream disposes this
            // handle and every area stream.
            var disk = NativeMethods.Open(deviceId, NativeMethods.GenericRead, flags);
            return new DiskStream(new FileStream(disk, FileAccess.Read, 0), sectorSize, diskLayout,
                excludedVolumes ?? new List<string>());
        }

        public SafeFileHandle GetPhysicalDiskRestoreHandle(int diskIdentifier)
        {
            logger.Info($"Opening disk {diskIdentifier} for restore.", this);
            // Read-write with no buffering and write-through sends writes straight to the device;
            // the caller owns the handle, and unbuffered I/O on it needs sector-aligned offsets
            // and sizes.
            return NativeMethods.Open($@"\\.\PHYSICALDRIVE{diskIdentifier}",
                NativeMethods.GenericRead | NativeMethods.GenericWrite,
                NativeMethods.FileFlagNoBuffering | NativeMethods.FileFlagWriteThrough);
        }

        public List<string> GetWarnings()
        {
            // Returns a copy so callers cannot change the internal list.
            return new List<string>(warnings);
        }

        private void TakeSnapshots(MachineLayout layout)
        {
            var areas = layout.PhysicalDisks.Values.SelectMany(d => d.DiskAreaDetails.Values)
                .Where(a => a.VssSupported).ToList();
            if (areas.Count == 0)
            {
                // Returns without calling the VSS provider when no area qualifies.
                return;
            }

            // A fresh GUID string names the snapshot set, and each volume name is sent once even
            // if several areas carry it.
            var snapshots = vssProvider.TakeSnapshot(Guid.NewGuid().ToString(),
                areas.Select(a => a.VolumeName).Distinct().ToList());
            foreach (var area in areas)
            {
                // Snapshots are matched to areas by comparing VolumeId with the volume GUID path,
                // ignoring case.
                area.ShadowCopyDetails = snapshots.FirstOrDefault(s =>
                    string.Equals(s.VolumeId, area.VolumeName, StringComparison.OrdinalIgnoreCase));
                if (area.ShadowCopyDetails == null)
                {
                    // Without a snapshot the volume is read live from the disk.
                    area.VssSupported = false;
                    warnings.Add($"No snapshot was taken of volume {area.VolumeName}; it was read live.");
                    logger.Warn(warnings.Last(), this);
                }
            }
        }

        private static void AddRawArea(PhysicalDiskLayout diskLayout, long start, long end)
        {
            // Nothing is added when end is not past start, e.g. a volume at offset 0 or one that
            // ends exactly at the disk size.
            if (end > start)
            {
                // A raw area counts all its bytes as used and keeps VssSupported false, so
                // TakeSnapshots skips it and DiskStream reads it from the disk handle.
                diskLayout.DiskAreaDetails.Add(start, new DiskAreaDetails
                {
                    Raw = true,
                    Length = end - start,
                    LastRawAreaStart = start,
                    TotalUsedBytes = end - start,
                    VolumeRanges = new SortedList<long, long> { { 0, end - start } }
                });
            }
        }

        private static List<PartitionDetails> ReadPartitions(SafeFileHandle handle, PhysicalDisk disk, int diskIndex)
        {
            // DRIVE_LAYOUT_INFORMATION_EX: style at 0, count at 4, MBR signature or GPT disk id at 8,
            // entries of PARTITION_INFORMATION_EX (144 bytes) from 48.
            var layout = NativeMethods.Query(handle, NativeMethods.IoctlDiskGetDriveLayoutEx);
            int style = BitConverter.ToInt32(layout, 0);
            int count = BitConverter.ToInt32(layout, 4);
            // Style 1 is read as GPT and the 16 bytes at offset 8 become a Guid; any other style
            // takes a 32-bit MBR signature from the same offset.
            disk.Signature = style == 1 ? new Guid(layout.Skip(8).Take(16).ToArray()).ToString()
                : BitConverter.ToUInt32(layout, 8).ToString();

            var partitions = new List<PartitionDetails>();
            for (int i = 0; i < count; i++)
            {
                // Entry i starts at 48 + i × 144, e.g. the third entry (i = 2) at 336; length is
                // read at +16, partition number at +24 and type at +32.
                int entry = 48 + i * 144;
                long length = BitConverter.ToInt64(layout, entry + 16);
                int number = BitConverter.ToInt32(layout, entry + 24);
                // Entries with no length or with number 0 are skipped, so PartitionIndex values
                // can have gaps.
                if (length == 0 || number == 0)
                {
                    continue;
                }

                // PartitionIndex is the number less one, so partition 1 on disk 0 becomes index 0
                // with DeviceId "Disk #0, Partition #0".
                var partition = new PartitionDetails
                {
                    DiskIndex = diskIndex,
                    PartitionIndex = number - 1,
                    DeviceId = $"Disk #{diskIndex}, Partition #{number - 1}"
                };
                if (style == 1)
                {
                    var type = new Guid(layout.Skip(entry + 32).Take(16).ToArray());
                    // On GPT only the EFI system partition type is marked bootable; other types
                    // are shown by their GUID text.
                    partition.Type = type == EfiSystemPartition ? "GPT: System" : "GPT: " + type;
                    partition.Bootable = partition.BootPartition = type == EfiSystemPartition;
                }
                else
                {
                    // On MBR the type is the single byte at +32, shown as two hex digits, and a
                    // nonzero byte at +33 sets the boot flags.
                    partition.Type = $"MBR: 0x{layout[entry + 32]:X2}";
                    partition.Bootable = partition.BootPartition = layout[entry + 33] != 0;
                    // Partition numbers 1 to 4 are marked primary, higher ones not.
                    partition.PrimaryPartition = number <= 4;
                }
                partitions.Add(partition);
            }
            return partitions;
        }

        private static readonly Guid EfiSystemPartition = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");

        private static List<(int Disk, long Start, long Length)> GetVolumeExtents(string volumeName)
        {
            var extents = new List<(int, long, long)>();
            try
            {
                // The trailing backslash is trimmed because with it the volume GUID path names the
                // root directory rather than the volume device.
                using (var handle = NativeMethods.Open(volumeName.TrimEnd('\\'), 0))
                {
                    // VOLUME_DISK_EXTENTS: count at 0, entries of 24 bytes from 8.
                    var buffer = NativeMethods.Query(handle, NativeMethods.IoctlVolumeGetVolumeDiskExtents);
                    int count = BitConverter.ToInt32(buffer, 0);
                    for (int i = 0; i < count; i++)
                    {
                        // Each 24-byte entry holds the disk number at +0, the starting offset at
                        // +8 and the length at +16; entry 1 starts at 32.
                        int entry = 8 + i * 24;
                        extents.Add((BitConverter.ToInt32(buffer, entry), BitConverter.ToInt64(buffer, entry + 8),
                            BitConverter.ToInt64(buffer, entry + 16)));
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Volumes with no disk behind them (optical drives, virtual volumes) are skipped.
            }
            // An empty list makes GetVolumeDetails skip the volume.
            return extents;
        }

        private static VolumeDetails ReadVolume(string volumeName, List<(int Disk, long Start, long Length)> extents)
        {
            // StartingOffset comes from the first extent only, while capacity sums all extents,
            // e.g. 10 GiB and 5 GiB give 15 GiB; PrepareDiskLayout leaves spanned volumes out of
            // its volume areas.
            var volume = new VolumeDetails
            {
                VolumeName = volumeName,
                StartingOffset = extents[0].Start,
                ActualVolumeCapacity = extents.Sum(e => e.Length),
                IsSpannedVolume = extents.Count > 1,
                DriveType = (DriveTypes)NativeMethods.GetDriveType(volumeName)
            };

            // The buffer is filled with a null-separated list of mount paths; the first path of
            // three characters, such as C:\, is taken as the drive letter, else an empty string.
            var paths = new char[4096];
            if (NativeMethods.GetVolumePathNamesForVolumeName(volumeName, paths, paths.Length, out _))
            {
                volume.DriveLetter = new string(paths).Split('\0').FirstOrDefault(p => p.Length == 3) ?? "";
            }

            var label = new StringBuilder(261);
            var fileSystem = new StringBuilder(261);
            // If this call fails, FileSystemType keeps its default and LogicalDrive stays null,
            // which the free-space step below allows for.
            if (NativeMethods.GetVolumeInformation(volumeName, label, label.Capacity, out uint serial, out _,
                    out uint fsFlags, fileSystem, fileSystem.Capacity))
            {
                volume.FileSystemType = FileSystem.GetFileSystemType(fileSystem.ToString());
                volume.IsCompressedVolume = (fsFlags & 0x8000) != 0; // FILE_VOLUME_IS_COMPRESSED
                volume.LogicalDrive = new LogicalDrive
                {
                    DeviceId = volume.DriveLetter.TrimEnd('\\'),
                    Name = volume.DriveLetter,
                    VolumeName = label.ToString(),
                    FileSystem = fileSystem.ToString(),
                    DriveTypeId = volume.DriveType,
                    Size = volume.ActualVolumeCapacity.ToString(),
                    VolumeSerialNumber = serial.ToString("X8")
                };
            }

            if (NativeMethods.GetDiskFreeSpaceEx(volumeName, out _, out _, out long free))
            {
                volume.FreeSpace = free;
                if (volume.LogicalDrive != null)
                {
                    volume.LogicalDrive.FreeSpace = free.ToString();
                }
            }

            if (NativeMethods.GetDiskFreeSpace(volumeName, out uint sectorsPerCluster, out uint bytesPerSector, out _, out _))
            {
                // Cluster size in bytes, e.g. 8 sectors per cluster × 512 bytes gives 4096.
                volume.BlockSize = (int)(sectorsPerCluster * bytesPerSector);
            }

            // A volume is the system volume when its drive letter equals the root of the system
            // directory, e.g. C:\; volumes without a letter never are.
            volume.IsSystemVolume = volume.DriveLetter.Length > 0 && string.Equals(volume.DriveLetter,
                Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase);
            return volume;
        }
    }
}
