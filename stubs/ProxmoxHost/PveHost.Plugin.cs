// Stand-in for the host side of a Proxmox VM backup: vzdump with the backup provider plugin talking over the socket that socat serves, QEMU's NBD exports with their allocation and dirty-bitmap maps, and qemu-nbd devices.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ProxmoxHost
{
    public sealed partial class PveHost
    {
        /// <summary>
        /// Imitates the host side of a backup. socat relays lines between its SSH channel and a
        /// Listener. vzdump drives the plugin's request and reply protocol through that listener
        /// and publishes NBD exports of disk copies in _nbdServers. nbdinfo and qemu-nbd then read
        /// those exports, and qemu-nbd records the devices it connects in _nbdDevices.
        /// </summary>
        public const string PluginStorage = "dorvilin-vmb-store";
        private const int Granularity = 64 * 1024;

        /// <summary>A socket that socat listens on: lines from its SSH stdin go to the plugin, the plugin's lines go to its stdout.</summary>
        private sealed class Listener
        {
            public readonly BlockingCollection<string> ToPlugin = new();
            public Stream ToClient;
            public readonly CancellationTokenSource Closed = new();
        }

        private readonly ConcurrentDictionary<string, Listener> _listeners = new();

        public sealed class Export
        {
            public string Name, Image, BitmapName, BitmapMode;
            public long Size;
            public string[] BlockHashes;
            public List<(long Offset, long Length, long Type, string Description)> Dirty;
        }

        /// <summary>NBD servers by socket path, each with its exports by name.</summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, Export>> _nbdServers = new();
        /// <summary>Connected /dev/nbdN devices and the processes (qemu-nbd) serving them.</summary>
        private readonly ConcurrentDictionary<string, (Export Export, int Pid)> _nbdDevices = new();
        private readonly ConcurrentDictionary<int, string> _processes = new();
        private int _nextPid = 4000;

        private Export NbdExportOf(string device) => _nbdDevices.TryGetValue(device, out var d) ? d.Export : null;

        /// <summary>
        /// Looks up a single pid and prints it right-aligned in seven columns with its command;
        /// none of the other options of the real ps are read.
        /// </summary>
        private int Ps(string pid, Stream stdout)
        {
            if (int.TryParse(pid, out int p) && _processes.TryGetValue(p, out var cmd))
            {
                Write(stdout, $"{p,7} {cmd}\n");
                return 0;
            }
            return 1;
        }

        private int Socat(List<string> words, Stream stdin, Stream stdout, TextWriter stderr, CancellationToken ct)
        {
            string path = words[1].Substring("UNIX-LISTEN:".Length).Split(',')[0];
            var listener = new Listener { ToClient = stdout };
            if (File.Exists(Map(path)) || !_listeners.TryAdd(path, listener))
            {
                stderr.WriteLine($"socat: bind(\"{path}\"): Address already in use");
                return 1;
            }
            // An empty regular file marks the socket, where real socat creates a Unix socket
            // there; nothing opens it, since lines travel through the Listener instead.
            File.WriteAllBytes(Map(path), new byte[0]);
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, listener.Closed.Token);
                var line = new List<byte>();
                var buffer = new byte[4096];
                while (true)
                {
                    int n;
                    try
                    {
                        n = stdin.ReadAsync(buffer, 0, buffer.Length, linked.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (listener.Closed.IsCancellationRequested)
                    {
                        return 0;
                    }
                    if (n <= 0) return 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (buffer[i] == '\n')
                        {
                            listener.ToPlugin.Add(Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r'));
                            line.Clear();
                        }
                        else line.Add(buffer[i]);
                    }
                }
            }
            finally
            {
                _listeners.TryRemove(path, out _);
                listener.ToPlugin.CompleteAdding();
                File.Delete(Map(path));
            }
        }

        private void KillListener(string path)
        {
            if (_listeners.TryGetValue(path, out var l)) l.Closed.Cancel();
        }

        // ----- vzdump and the plugin's protocol -----

        private static JsonNode Request(Listener l, string msgId, JsonObject payload, CancellationToken ct)
        {
            string line = new JsonObject { ["msg-id"] = msgId, ["flow"] = "request", ["payload"] = payload }.ToJsonString();
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (l)
            {
                l.ToClient.Write(bytes, 0, bytes.Length);
                l.ToClient.Flush();
            }
            if (!l.ToPlugin.TryTake(out string reply, (int)TimeSpan.FromHours(12).TotalMilliseconds, ct))
            {
                throw new IOException(msgId + ": no reply");
            }
            var msg = JsonNode.Parse(reply);
            if ((string)msg["msg-id"] != msgId || (string)msg["flow"] != "reply")
            {
                throw new InvalidDataException(msgId + ": unexpected reply " + reply);
            }
            return msg["payload"];
        }

        private int Vzdump(List<string> words, Stream stdout, TextWriter stderr, CancellationToken ct)
        {
            long vmid = long.Parse(words[1], CultureInfo.InvariantCulture);
            string storageId = Opt(words, "--storage");
            string fleecingId = (Opt(words, "--fleecing") ?? "").Split(',').Select(a => a.Split('=')).FirstOrDefault(a => a[0] == "storage")?[1];
            var storage = Storages.FirstOrDefault(s => s.Id == storageId && s.Type == "dorvilin-vmb");
            var fleecing = Storages.FirstOrDefault(s => s.Id == fleecingId && s.Content.Contains("images"));
            if (!File.Exists(ConfPath(vmid)) || storage == null || fleecing == null || !_packages.ContainsKey("libhse-vmb-pveplugin"))
            {
                stderr.WriteLine($"ERROR: Backup of VM {vmid} failed - no such VM, backup storage or fleecing storage, or no backup provider plugin");
                return 255;
            }
            Write(stdout, $"INFO: starting new backup job: {string.Join(" ", words)}\n");
            string socket = $"/run/dorvilin-vmb/backup-{vmid}/ipc.sock";
            Listener l = null;
            for (int i = 0; i < 300 && !_listeners.TryGetValue(socket, out l); i++) Thread.Sleep(100);
            if (l == null)
            {
                stderr.WriteLine($"ERROR: Backup of VM {vmid} failed - cannot connect to {socket}");
                return 255;
            }
            string nbdSocket = $"/run/qemu-server/{vmid}_nbd.backup";
            var exports = new Dictionary<string, Export>();
            bool success = false;
            string error = null;
            try
            {
                _ = Request(l, "backup_init", new JsonObject { ["vmid"] = vmid.ToString(CultureInfo.InvariantCulture), ["storage"] = storageId, ["storage-path"] = storage.Path, ["backup-provider-plugin-version"] = _packages["libhse-vmb-pveplugin"] }, ct);
                var mechanism = Request(l, "backup_get_mechanism", new JsonObject { ["vmid"] = vmid.ToString(CultureInfo.InvariantCulture) }, ct);
                if ((string)mechanism?["mechanism"] != "nbd") throw new NotSupportedException("mechanism " + mechanism);

                var disks = Disks(vmid).ToList();
                var volumes = new JsonObject();
                foreach (var d in disks) volumes["drive-" + d.Key] = new JsonObject { ["Size"] = new FileInfo(d.File).Length };
                var actions = Request(l, "backup_vm_query_incremental", new JsonObject { ["volumes"] = volumes }, ct)?["bitmap-actions"] as JsonObject;

                // Fleecing: each disk is copied to the fleecing storage as it stands now and exported from there.
                Directory.CreateDirectory(Map(fleecing.Path + "/images/" + vmid));
                var backupVolumes = new JsonObject();
                int k = 0;
                foreach (var d in disks)
                {
                    string drive = "drive-" + d.Key;
                    var e = new Export { Name = drive, Image = Map($"{fleecing.Path}/images/{vmid}/vm-{vmid}-fleece-{k++}.raw"), BitmapName = "dorvilin-vmb-" + drive };
                    // Real fleecing copies only the blocks the guest overwrites during the backup
                    // and reads the rest from the live disk; here the full copy is made before the
                    // plugin is asked to back up.
                    File.Copy(d.File, e.Image, true);
                    e.Size = new FileInfo(e.Image).Length;
                    e.BlockHashes = BlockHashes(e.Image);
                    string baseline = BitmapFile(vmid, drive);
                    string[] old = File.Exists(baseline) ? File.ReadAllLines(baseline) : null;
                    string action = (string)actions?[drive];
                    e.BitmapMode = action == null ? "none" : action == "use" && old != null && old.Length == e.BlockHashes.Length ? "reuse" : "new";
                    // Dirty blocks come from comparing 64 KiB SHA-1 hashes with those of the last
                    // successful backup, not from tracking writes as QEMU does, so a block
                    // rewritten with the same bytes counts as clean; with no usable baseline every
                    // block is dirty.
                    e.Dirty = DirtyExtents(e, e.BitmapMode == "reuse" ? old : null);
                    exports[drive] = e;
                    backupVolumes[drive] = new JsonObject { ["size"] = e.Size, ["nbd-path"] = nbdSocket, ["bitmap-name"] = e.BitmapMode == "none" ? null : e.BitmapName, ["bitmap-mode"] = e.BitmapMode };
                    Write(stdout, $"INFO: {drive}: {e.Size} bytes, bitmap {e.BitmapMode}\n");
                }
                _nbdServers[nbdSocket] = exports;
                Directory.CreateDirectory(Path.GetDirectoryName(Map(nbdSocket)));
                File.WriteAllBytes(Map(nbdSocket), new byte[0]);

                success = (bool?)Request(l, "backup_vm", new JsonObject { ["vm-config"] = File.ReadAllText(ConfPath(vmid)), ["backup-volumes"] = backupVolumes }, ct)?["success"] ?? false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                error = ex.Message;
            }
            finally
            {
                _nbdServers.TryRemove(nbdSocket, out _);
                File.Delete(Map(nbdSocket));
                foreach (var e in exports.Values) File.Delete(e.Image);
            }
            try
            {
                var size = Request(l, "backup_cleanup", new JsonObject { ["success"] = success, ["info"] = error == null ? null : new JsonObject { ["error"] = error } }, ct)?["backup-size-in-bytes"];
                Write(stdout, $"INFO: backup size {size}\n");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                error ??= ex.Message;
                success = false;
            }
            // The dirty bitmaps: the blocks as this backup read them, the baseline of the next "reuse".
            foreach (var e in exports.Values.Where(x => x.BitmapMode != "none"))
            {
                string file = BitmapFile(vmid, e.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                if (success) File.WriteAllLines(file, e.BlockHashes);
                else File.Delete(file);
            }
            l.Closed.Cancel();
            if (!success)
            {
                stderr.WriteLine($"ERROR: Backup of VM {vmid} failed - {error ?? "the provider reported a failure"}");
                return 255;
            }
            Write(stdout, $"INFO: Finished Backup of VM {vmid}\n");
            return 0;
        }

        private string BitmapFile(long vmid, string drive) => Map($"/var/lib/qemu-server/bitmaps/{vmid}/{drive}");

        private static string[] BlockHashes(string image)
        {
            using var f = File.OpenRead(image);
            using var sha = SHA1.Create();
            var block = new byte[Granularity];
            var r = new List<string>();
            int n;
            while ((n = f.Read(block, 0, block.Length)) > 0)
            {
                r.Add(block.Take(n).All(b => b == 0) ? "0" : Convert.ToBase64String(sha.ComputeHash(block, 0, n)));
            }
            return r.ToArray();
        }

        /// <summary>Runs of blocks, each of one kind, covering the whole disk.</summary>
        private static List<(long, long, long, string)> Runs(Export e, Func<int, (long Type, string Description)> kindOf)
        {
            var r = new List<(long Offset, long Length, long Type, string Description)>();
            for (int i = 0; i < e.BlockHashes.Length; i++)
            {
                var kind = kindOf(i);
                long offset = (long)i * Granularity, length = Math.Min(Granularity, e.Size - offset);
                if (r.Count > 0 && r[r.Count - 1].Type == kind.Type) r[r.Count - 1] = (r[r.Count - 1].Offset, r[r.Count - 1].Length + length, kind.Type, kind.Description);
                else r.Add((offset, length, kind.Type, kind.Description));
            }
            return r;
        }

        private static List<(long, long, long, string)> DirtyExtents(Export e, string[] baseline) =>
            Runs(e, i => baseline == null || baseline[i] != e.BlockHashes[i] ? (1L, "dirty") : (0L, "clean"));

        /// <summary>
        /// Any block whose bytes are all zero is reported as a hole, whatever the image's
        /// allocation; real QEMU reports from the allocation itself, so zeros written to the disk
        /// can show there as data.
        /// </summary>
        private static List<(long, long, long, string)> AllocationExtents(Export e) =>
            Runs(e, i => e.BlockHashes[i] == "0" ? (3L, "hole,zero") : (0L, "data"));

        // ----- NBD -----

        private (string Socket, string ExportName) ParseNbdUri(string uri)
        {
            // nbd+unix:///<export>?socket=<path>
            string rest = uri.Substring("nbd+unix:///".Length);
            int q = rest.IndexOf("?socket=", StringComparison.Ordinal);
            return (rest.Substring(q + "?socket=".Length), Uri.UnescapeDataString(rest.Substring(0, q)));
        }

        private int NbdInfo(List<string> words, Stream stdout, TextWriter stderr)
        {
            string uri = words.Last(w => w.StartsWith("nbd+unix:", StringComparison.Ordinal));
            var (socket, exportName) = ParseNbdUri(uri);
            if (!_nbdServers.TryGetValue(socket, out var exports))
            {
                stderr.WriteLine($"nbdinfo: nbd_connect_uri: connect: {socket}: No such file or directory");
                return 1;
            }
            if (words.Contains("--list"))
            {
                var list = new JsonArray();
                foreach (var e in exports.Values)
                {
                    var contexts = new JsonArray("base:allocation");
                    if (e.BitmapMode != "none") contexts.Add("qemu:dirty-bitmap:" + e.BitmapName);
                    list.Add(new JsonObject { ["export-name"] = e.Name, ["uri"] = $"nbd+unix:///{Uri.EscapeDataString(e.Name)}?socket={socket}", ["contexts"] = contexts, ["export-size"] = e.Size });
                }
                Write(stdout, new JsonObject { ["protocol"] = "newstyle-fixed", ["exports"] = list }.ToJsonString() + "\n");
                return 0;
            }
            string map = Opt(words, "--map");
            if (!exports.TryGetValue(exportName, out var export))
            {
                stderr.WriteLine($"nbdinfo: {uri}: export not found");
                return 1;
            }
            var extents = map == "base:allocation" ? AllocationExtents(export) : map == "qemu:dirty-bitmap:" + export.BitmapName && export.BitmapMode != "none" ? export.Dirty : null;
            if (extents == null)
            {
                stderr.WriteLine($"nbdinfo: {map}: the export has no such meta context");
                return 1;
            }
            var json = new JsonArray();
            foreach (var (offset, length, type, description) in extents) json.Add(new JsonObject { ["offset"] = offset, ["length"] = length, ["type"] = type, ["description"] = description });
            Write(stdout, json.ToJsonString() + "\n");
            return 0;
        }

        private int QemuNbd(List<string> words, Stream stdout, TextWriter stderr)
        {
            if (words[1] == "-d")
            {
                if (_nbdDevices.TryRemove(words[2], out var d))
                {
                    _processes.TryRemove(d.Pid, out _);
                    File.Delete(Map($"/sys/block/{words[2].Substring(5)}/pid"));
                }
                Write(stdout, words[2] + " disconnected\n");
                return 0;
            }
            string device = Opt(words, "--connect"), uri = words[words.IndexOf("-r") + 1], pidFile = Opt(words, "--pid");
            var (socket, exportName) = ParseNbdUri(uri);
            if (!File.Exists(Map(device)) || !_nbdServers.TryGetValue(socket, out var exports) || !exports.TryGetValue(exportName, out var export))
            {
                stderr.WriteLine($"qemu-nbd: Failed to connect {device} to {uri}");
                return 1;
            }
            int pid = Interlocked.Increment(ref _nextPid);
            if (!_nbdDevices.TryAdd(device, (export, pid)))
            {
                stderr.WriteLine($"qemu-nbd: Failed to set NBD socket: {device} is busy");
                return 1;
            }
            // No process is started. The pid is a counter value that Ps reports from _processes
            // until qemu-nbd -d removes it, where real qemu-nbd leaves a daemon running.
            _processes[pid] = "qemu-nbd " + string.Join(" ", words.Skip(1));
            File.WriteAllText(Map(pidFile), pid.ToString(CultureInfo.InvariantCulture) + "\n");
            Directory.CreateDirectory(Map($"/sys/block/{device.Substring(5)}"));
            // The kernel's nbd driver provides this attribute while a device is connected; here it
            // is a plain file under the model folder, deleted by qemu-nbd -d.
            File.WriteAllText(Map($"/sys/block/{device.Substring(5)}/pid"), pid.ToString(CultureInfo.InvariantCulture) + "\n");
            return 0;
        }
    }
}
