using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Xunit;

namespace Proxmox.Tests
{
    /// <summary>
    /// A VM's backup and restore through the Proxmox provider's operas against the stand-in host,
    /// in the order that CdpProxmoxBackupController and CdpProxmoxRestoreController call them.
    /// </summary>
    public class ProxmoxBackupTests
    {
        private readonly ITraceSource tracer = new TraceSource(string.Empty, false);

        private sealed class Backup
        {
            public DateTime Version;
            public string Config;
            public byte[] Disk;
            public SortedList<long, long> ChangeRanges;
            public bool HasActiveAreas;
        }

        /// <summary>Backs up VM 100's one disk; the previous backup's disk stands for what the store gives back.</summary>
        private Backup BackUp(StandInHost host, Backup previous)
        {
            using var opera = ProxmoxBackupOperaFactory.CreateBackupOpera(host.Connection, "pve1", 100, previous?.Version, true, new ProxmoxControllerOptions(), CancellationToken.None, tracer);
            opera.PrepareForBackup(host.InstallationId, CancellationToken.None);
            opera.StartHostBackup("local", CancellationToken.None);
            var disk = Assert.Single(opera.QueryDevicesToBackup());
            Assert.Equal("scsi0", disk.Name);
            var info = opera.GetVolumeInfo(disk, CancellationToken.None);
            var r = new Backup { Version = opera.BackupVersionTimeUtc, Config = opera.VirtualMachineConfigContent, ChangeRanges = info.ChangeRanges, HasActiveAreas = info.HasActiveAreas };
            using (var lease = opera.OpenBackupStream(disk, () => new MemoryStream(previous.Disk, false), CancellationToken.None))
            using (var copy = new MemoryStream())
            {
                lease.Instance.CopyTo(copy);
                r.Disk = copy.ToArray();
            }
            opera.FinishHostBackup(BaseResult.Success);
            return r;
        }

        private static string Restore(StandInHost host, Backup backup)
        {
            using var opera = new ProxmoxRestoreOpera(host.Connection, "pve1", "web01-restored", new MemoryStream(Encoding.UTF8.GetBytes(backup.Config)), new[] { "scsi0" }, "local", true, new ProxmoxControllerOptions(), null);
            // The controller's free-space check reads the host's temporary folder and the target storage first.
            Assert.True(opera.GetTempDirectoryInfo(CancellationToken.None).ReportedStorageInfo.AvailableSize > backup.Disk.Length);
            Assert.True(opera.GetStorageFreeSpace() > backup.Disk.Length);
            opera.PrepareRestore(out _);
            opera.RestoreDevice("scsi0", new MemoryStream(backup.Disk, false), null, CancellationToken.None);
            opera.FinishRestore(CancellationToken.None);
            return opera.GetRestoredVirtualMachineId();
        }

        [Fact]
        public void FullBackupRestoresToANewVmWithTheSameDisk()
        {
            using var host = new StandInHost();
            byte[] original = File.ReadAllBytes(host.DiskOf(100, 0));

            var backup = BackUp(host, null);

            Assert.Equal(original, backup.Disk);
            Assert.Contains("scsi0: local:100/vm-100-disk-0.raw", backup.Config);
            string vmid = Restore(host, backup);
            Assert.Equal("101", vmid);
            Assert.Equal(original, File.ReadAllBytes(host.DiskOf(101, 0)));
            Assert.Contains("name: web01-restored", File.ReadAllText(Path.Combine(host.Folder, "fs/etc/pve/qemu-server/101.conf")));
        }

        [Fact]
        public void SecondBackupReadsOnlyTheChangedExtentsAndRestoresTheChangedDisk()
        {
            using var host = new StandInHost();
            var first = BackUp(host, null);
            using (var disk = File.OpenWrite(host.DiskOf(100, 0)))
            {
                disk.Position = 3 * 65536 + 100;
                disk.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            }
            byte[] changed = File.ReadAllBytes(host.DiskOf(100, 0));

            var second = BackUp(host, first);

            Assert.Equal(new KeyValuePair<long, long>(3 * 65536, 65536), Assert.Single(second.ChangeRanges));
            Assert.Equal(changed, second.Disk);
            Restore(host, second);
            Assert.Equal(changed, File.ReadAllBytes(host.DiskOf(101, 0)));
        }
    

        [Fact]
        public void BackupAgainstAnUnrecordedPreviousVersionReadsTheWholeDisk()
        {
            using var host = new StandInHost();
            var first = BackUp(host, null);
            first.Version = first.Version.AddSeconds(-1);

            var second = BackUp(host, first);

            Assert.Equal(second.Disk.Length, second.ChangeRanges.Sum(range => range.Value) + second.Disk.Length / 4);
            Assert.Equal(first.Disk, second.Disk);
        }

        [Fact]
        public void BackupAfterTheDiskGrewReadsTheWholeGrownDisk()
        {
            using var host = new StandInHost();
            var first = BackUp(host, null);
            using (var disk = new FileStream(host.DiskOf(100, 0), FileMode.Append))
            {
                disk.Write(Enumerable.Repeat((byte)5, 65536).ToArray(), 0, 65536);
            }
            string conf = Path.Combine(host.Folder, "fs/etc/pve/qemu-server/100.conf");
            File.WriteAllText(conf, File.ReadAllText(conf).Replace("size=1048576", "size=1114112"));
            byte[] grown = File.ReadAllBytes(host.DiskOf(100, 0));

            var second = BackUp(host, first);

            Assert.Equal(grown, second.Disk);
        }

        [Fact]
        public void HostManagedByAnotherInstallationRefusesTheBackup()
        {
            using var host = new StandInHost();
            using var opera = ProxmoxBackupOperaFactory.CreateBackupOpera(host.Connection, "pve1", 100, null, true, new ProxmoxControllerOptions(), CancellationToken.None, tracer);

            var e = Assert.Throws<Lannoto.Providers.Proxmox.Errors.ProxmoxException>(() => opera.PrepareForBackup(Guid.NewGuid(), CancellationToken.None));
            Assert.Equal(Lannoto.Providers.Proxmox.Errors.ProxmoxException.Codes.OwnershipViolation, e.ErrorCode);
        }
    }
}
