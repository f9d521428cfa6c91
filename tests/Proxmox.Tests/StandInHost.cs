using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using Renci.SshNet;

namespace Proxmox.Tests
{
    /// <summary>
    /// A stand-in Proxmox host (stubs/ProxmoxHost) on a model folder of its own: node pve1, a
    /// directory storage "local", the backup plugin's storage, and VM 100 with one raw disk.
    /// </summary>
    public sealed class StandInHost : IDisposable
    {
        public const string Password = "pve-standin";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pve-standin-" + Guid.NewGuid().ToString("N"));
        public readonly ProxmoxHost.Program Program;
        public readonly Guid InstallationId = Guid.NewGuid();

        public StandInHost(int diskBytes = 1 << 20)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Write("host.json"), $@"{{
  ""node"": ""pve1"", ""ip"": ""127.0.0.1"", ""port"": {port}, ""user"": ""root"", ""password"": ""{Password}"",
  ""release"": ""8.4"", ""version"": ""8.4.1"", ""nbd-devices"": 4,
  ""packages"": {{ ""libhse-vmb-pveplugin"": ""2.1.0.0"" }},
  ""bridges"": {{ ""vmbr0"": ""bc:24:11:00:00:01"" }},
  ""storages"": [
    {{ ""storage"": ""local"", ""type"": ""dir"", ""content"": ""images,iso"", ""path"": ""/var/lib/vz"", ""size"": 68719476736 }},
    {{ ""storage"": ""dorvilin-vmb-store"", ""type"": ""dorvilin-vmb"", ""content"": ""backup"", ""path"": ""/var/lib/dorvilin-vmb/store"", ""size"": 1073741824 }}
  ]
}}");
            File.WriteAllText(Write("fs/etc/pve/qemu-server/100.conf"),
                $"boot: order=scsi0;net0\ncores: 2\nmemory: 2048\nname: web01\nnet0: virtio=BC:24:11:AA:BB:01,bridge=vmbr0\nscsi0: local:100/vm-100-disk-0.raw,size={diskBytes}\nscsihw: virtio-scsi-single\n");
            var disk = new byte[diskBytes];
            new Random(7).NextBytes(disk);
            Array.Clear(disk, diskBytes / 2, diskBytes / 4);
            File.WriteAllBytes(DiskOf(100, 0), disk);
            // The plugin's ownership file, as the plugin installer leaves it for this installation.
            File.WriteAllText(Write("fs/var/lib/dorvilin-vmb/plugininfo.altj"), $"{{\"SblInstallationStoreId\":\"{InstallationId}\"}}");
            Program = new ProxmoxHost.Program(Folder);
        }

        public string DiskOf(long vmid, int n) => Write($"fs/var/lib/vz/images/{vmid}/vm-{vmid}-disk-{n}.raw");

        private string Write(string relative)
        {
            string path = Path.Combine(Folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>The engine's settings of this host: its address, SSH port and login.</summary>
        public Lannoto.Vmb.SharedContracts.Data.Config.Host Settings => new()
        {
            HostAddress = "127.0.0.1", HostPorts = new[] { Program.Port }, FleecingStorage = "local",
            Credentials = new Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential(null, "root", Password),
        };

        /// <summary>The SSH connection that the Proxmox controllers make from the host's settings.</summary>
        public ConnectionInfo Connection
        {
            get
            {
                var settings = Settings;
                var credentials = (Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential)settings.Credentials;
                return new PasswordConnectionInfo(settings.HostAddress, settings.HostPorts.First(), credentials.Username, credentials.Password);
            }
        }

        public void Dispose()
        {
            Program.Dispose();
            if (Environment.GetEnvironmentVariable("PVE_STANDIN_KEEP") == null) Directory.Delete(Folder, true);
        }
    }
}
