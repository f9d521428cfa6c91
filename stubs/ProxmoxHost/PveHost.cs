// Stand-in for a Proxmox VE host's shell: the commands the Proxmox provider sends (pvesh, qm, dpkg-query, dd, the NBD tools and file commands), computed from the model folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProxmoxHost
{
    /// <summary>
    /// The host's model is a folder: host.json (node, address, port, login, PVE version, installed
    /// packages, storages, bridges, NBD device count) and fs/, the host's file system. VM
    /// configurations live in fs/etc/pve/qemu-server/&lt;vmid&gt;.conf as on PVE, and a
    /// directory storage keeps volume "&lt;storage&gt;:&lt;vmid&gt;/&lt;name&gt;.raw" in
    /// &lt;path&gt;/images/&lt;vmid&gt;/&lt;name&gt;.raw.
    /// </summary>
    public sealed partial class PveHost
    {
        public readonly string Root;
        public readonly string Node, Ip, User, Password, Release, Version;
        public readonly int Port;
        private readonly Dictionary<string, string> _packages = new();
        private readonly Dictionary<string, string> _bridges = new();
        public readonly List<Storage> Storages = new();
        private readonly object _fsLock = new();

        public sealed class Storage
        {
            public string Id, Type, Content, Path;
            public long Size;
        }

        public PveHost(string root)
        {
            Root = Path.GetFullPath(root);
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "host.json")));
            var h = doc.RootElement;
            Node = h.GetProperty("node").GetString();
            Ip = h.GetProperty("ip").GetString();
            Port = h.GetProperty("port").GetInt32();
            User = h.GetProperty("user").GetString();
            Password = h.GetProperty("password").GetString();
            Release = h.GetProperty("release").GetString();
            Version = h.GetProperty("version").GetString();
            foreach (var p in h.GetProperty("packages").EnumerateObject()) _packages[p.Name] = p.Value.GetString();
            foreach (var p in h.GetProperty("bridges").EnumerateObject()) _bridges[p.Name] = p.Value.GetString();
            foreach (var s in h.GetProperty("storages").EnumerateArray())
            {
                Storages.Add(new Storage { Id = s.GetProperty("storage").GetString(), Type = s.GetProperty("type").GetString(), Content = s.GetProperty("content").GetString(), Path = s.GetProperty("path").GetString(), Size = s.GetProperty("size").GetInt64() });
                Directory.CreateDirectory(Map(Storages.Last().Path));
            }
            Directory.CreateDirectory(Map(ConfDir));
            Directory.CreateDirectory(Map("/dev"));
            // A VM's disk image that the model lacks is made, blank, at the size its configuration gives.
            foreach (long vmid in VmIds)
            {
                foreach (var (key, _, file) in Disks(vmid).Where(d => !File.Exists(d.File)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    string size = ReadConf(vmid).Single(kv => kv.Key == key).Value.Split(',').Single(a => a.StartsWith("size=", StringComparison.Ordinal)).Substring(5);
                    using var image = File.Create(file);
                    image.SetLength(ParseSize(size));
                }
            }
            for (int n = 0; n < h.GetProperty("nbd-devices").GetInt32(); n++)
            {
                string dev = Map("/dev/nbd" + n);
                if (!File.Exists(dev)) File.WriteAllBytes(dev, new byte[0]);
            }
        }

        private const string ConfDir = "/etc/pve/qemu-server";

        /// <summary>A host path inside the model's file system.</summary>
        public string Map(string hostPath)
        {
            if (!hostPath.StartsWith("/", StringComparison.Ordinal)) throw new IOException("relative path: " + hostPath);
            return Path.Combine(Root, "fs", hostPath.TrimStart('/'));
        }

        public string ConfPath(long vmid) => Map($"{ConfDir}/{vmid}.conf");

        public IEnumerable<long> VmIds => Directory.GetFiles(Map(ConfDir), "*.conf").Select(f => long.Parse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture)).OrderBy(id => id);

        /// <summary>The "key: value" lines of a VM's configuration, up to its first snapshot section.</summary>
        public List<KeyValuePair<string, string>> ReadConf(long vmid)
        {
            var r = new List<KeyValuePair<string, string>>();
            foreach (var line in File.ReadAllLines(ConfPath(vmid)))
            {
                if (line.StartsWith("[", StringComparison.Ordinal)) break;
                int colon = line.IndexOf(':');
                if (line.StartsWith("#", StringComparison.Ordinal) || colon <= 0) continue;
                r.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            return r;
        }

        private void WriteConf(long vmid, List<KeyValuePair<string, string>> conf) =>
            File.WriteAllText(ConfPath(vmid), string.Concat(conf.Select(kv => kv.Key + ": " + kv.Value + "\n")));

        public static readonly Regex DiskKey = new("^(scsi|sata|ide|virtio|efidisk|tpmstate)[0-9]+$");

        /// <summary>The VM's disks: key, volume id and image file (CD-ROMs and absent media are left out).</summary>
        public IEnumerable<(string Key, string Volume, string File)> Disks(long vmid) =>
            ReadConf(vmid).Where(kv => DiskKey.IsMatch(kv.Key) && !kv.Value.Contains("media=cdrom") && !kv.Value.StartsWith("none", StringComparison.Ordinal))
                .Select(kv => { string vol = kv.Value.Split(',')[0]; return (kv.Key, vol, VolumeFile(vol)); });

        public string VolumeFile(string volumeId)
        {
            int colon = volumeId.IndexOf(':');
            var storage = Storages.Single(s => s.Id == volumeId.Substring(0, colon));
            return Map(storage.Path + "/images/" + volumeId.Substring(colon + 1));
        }

        private long UsedBytes(Storage s)
        {
            string dir = Map(s.Path);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
        }

        // ----- the command line -----

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private static void Write(Stream s, string text)
        {
            var b = Utf8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        /// <summary>Splits a command line into words as a shell does: quotes, backslashes, and "|" as a word of its own.</summary>
        public static List<string> Words(string line)
        {
            var words = new List<string>();
            var w = new StringBuilder();
            bool inWord = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\'')
                {
                    int end = line.IndexOf('\'', i + 1);
                    w.Append(line, i + 1, end - i - 1);
                    i = end; inWord = true;
                }
                else if (c == '"')
                {
                    for (i++; line[i] != '"'; i++)
                    {
                        if (line[i] == '\\' && (line[i + 1] == '"' || line[i + 1] == '\\' || line[i + 1] == '$')) i++;
                        w.Append(line[i]);
                    }
                    inWord = true;
                }
                else if (c == '\\') { w.Append(line[++i]); inWord = true; }
                else if (char.IsWhiteSpace(c) || c == '|')
                {
                    if (inWord) { words.Add(w.ToString()); w.Clear(); inWord = false; }
                    if (c == '|') words.Add("|");
                }
                else { w.Append(c); inWord = true; }
            }
            if (inWord) words.Add(w.ToString());
            return words;
        }

        private static string Opt(List<string> words, string name)
        {
            foreach (var word in words)
            {
                if (word.StartsWith(name + "=", StringComparison.Ordinal)) return word.Substring(name.Length + 1);
            }
            int i = words.IndexOf(name);
            return i >= 0 && i + 1 < words.Count ? words[i + 1] : null;
        }

        public int Execute(string command, Stream stdin, Stream stdout, TextWriter stderr, CancellationToken ct)
        {
            var words = Words(command);
            if (words.Contains("|"))
            {
                return Pipeline(command, words, stdout, stderr);
            }
            int redirect = words.IndexOf("1>");
            if (redirect >= 0 && words[redirect + 1] == "/dev/null")
            {
                words.RemoveRange(redirect, 2);
                stdout = Stream.Null;
            }
            string path = words.LastOrDefault();
            switch (words[0])
            {
                case "true":
                // Returns 0 without loading anything, unlike a real host, where modprobe loads the
                // named kernel module and fails if it cannot.
                case "modprobe":
                    return 0;
                case "pvesh":
                    return Pvesh(words, stdout, stderr);
                case "qm":
                    lock (_fsLock) return Qm(words, stdout, stderr);
                case "dpkg-query":
                    // Only the version string is written, whatever output format the options ask
                    // for, whereas real dpkg-query follows its --showformat option.
                    if (_packages.TryGetValue(path, out var version))
                    {
                        Write(stdout, version);
                        return 0;
                    }
                    stderr.WriteLine("dpkg-query: no packages found matching " + path);
                    return 1;
                case "test":
                    // Every flag other than -f is checked as a directory here, unlike real test,
                    // where -e accepts any existing path.
                    return (words[1] == "-f" ? File.Exists(Map(path)) : Directory.Exists(Map(path))) ? 0 : 1;
                case "cat":
                    if (!File.Exists(Map(path)))
                    {
                        stderr.WriteLine($"cat: {path}: No such file or directory");
                        return 1;
                    }
                    var bytes = File.ReadAllBytes(Map(path));
                    stdout.Write(bytes, 0, bytes.Length);
                    return 0;
                case "rm":
                    return Remove(words, path, stderr);
                case "mkdir":
                    if (!words.Any(x => x == "-p" || x == "--parents") && !Directory.Exists(Path.GetDirectoryName(Map(path))))
                    {
                        stderr.WriteLine($"mkdir: cannot create directory '{path}': No such file or directory");
                        return 1;
                    }
                    Directory.CreateDirectory(Map(path));
                    return 0;
                case "install":
                    using (var f = File.Create(Map(path))) stdin.CopyTo(f);
                    return 0;
                case "find":
                    return Find(words, stdout, stderr);
                case "stat":
                    // The path is ignored: totals over all storages are reported with a fixed
                    // block size and type, unlike real stat, which describes the file system that
                    // holds the given path.
                    long total = Storages.Sum(s => s.Size), free = total - Storages.Sum(UsedBytes);
                    Write(stdout, FormattableString.Invariant($"4096\t{total / 4096}\t{free / 4096}\t{free / 4096}\text2/ext3\n"));
                    return 0;
                case "ls":
                    // Arguments are ignored and the NBD device files are always listed, unlike
                    // real ls, which lists the paths it is given.
                    foreach (var dev in Directory.GetFiles(Map("/dev"), "nbd*").Select(Path.GetFileName).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal))
                        Write(stdout, "/dev/" + dev + "\n");
                    return 0;
                case "lsof":
                    // Only the exit status is set and nothing is printed, unlike real lsof, which
                    // lists the open files.
                    return NbdExportOf(path) != null ? 0 : 1;
                case "blockdev":
                    Write(stdout, (NbdExportOf(path) is { } export ? new FileInfo(export.Image).Length : 0).ToString(CultureInfo.InvariantCulture) + "\n");
                    return 0;
                case "ps":
                    return Ps(Opt(words, "--pid"), stdout);
                case "qemu-nbd":
                    return QemuNbd(words, stdout, stderr);
                case "nbdinfo":
                    return NbdInfo(words, stdout, stderr);
                case "dd":
                    return Dd(words, stdin, stdout, stderr, ct);
                case "socat":
                    return Socat(words, stdin, stdout, stderr, ct);
                case "vzdump":
                    return Vzdump(words, stdout, stderr, ct);
                default:
                    stderr.WriteLine($"bash: {words[0]}: command not found");
                    return 127;
            }
        }

        private int Pipeline(string command, List<string> words, Stream stdout, TextWriter stderr)
        {
            // The provider's two pipelines: ending the socat that listens on a socket, and listing bridges' MACs.
            var socat = Regex.Match(command, @"^lsof \| grep -E '\^socat\\b\.\* (.+)\\b' \|");
            if (socat.Success)
            {
                KillListener(socat.Groups[1].Value);
                return 0;
            }
            if (words[0] == "ip" && words.Contains("link"))
            {
                foreach (var b in _bridges) Write(stdout, b.Key + ": " + b.Value + "\n");
                return _bridges.Count > 0 ? 0 : 1;
            }
            stderr.WriteLine("pipeline not modelled: " + command);
            return 127;
        }

        private int Remove(List<string> words, string path, TextWriter stderr)
        {
            string p = Map(path);
            bool force = words.Any(x => x.StartsWith("-", StringComparison.Ordinal) && x.Contains("f"));
            if (Directory.Exists(p) && words.Any(x => x.StartsWith("-", StringComparison.Ordinal) && x.ToLowerInvariant().Contains("r")))
            {
                // rm -f on a directory without -r succeeds silently here, whereas real rm refuses
                // to remove a directory without -r even when -f is given.
                Directory.Delete(p, true);
            }
            else if (File.Exists(p))
            {
                File.Delete(p);
            }
            else if (!force)
            {
                stderr.WriteLine($"rm: cannot remove '{path}': No such file or directory");
                return 1;
            }
            return 0;
        }

        private int Find(List<string> words, Stream stdout, TextWriter stderr)
        {
            string dir = words[1];
            if (!Directory.Exists(Map(dir)))
            {
                stderr.WriteLine($"find: '{dir}': No such file or directory");
                return 1;
            }
            // Only files directly inside the directory are listed, and -name is the only test
            // honoured, unlike real find, which recurses and lists directories too.
            foreach (var f in Directory.GetFiles(Map(dir), Opt(words, "-name") ?? "*"))
                Write(stdout, dir.TrimEnd('/') + "/" + Path.GetFileName(f) + "\n");
            return 0;
        }

        private int Dd(List<string> words, Stream stdin, Stream stdout, TextWriter stderr, CancellationToken ct)
        {
            string input = Opt(words, "if"), output = Opt(words, "of");
            if (output != null)
            {
                // With of= given, data always comes from stdin, and if=, bs and count are ignored,
                // unlike real dd, which reads from if= when it is given.
                using var f = File.Create(Map(output));
                var buffer = new byte[64 * 1024];
                int n;
                while ((n = stdin.ReadAsync(buffer, 0, buffer.Length, ct).GetAwaiter().GetResult()) > 0) f.Write(buffer, 0, n);
                return 0;
            }
            string file = input.StartsWith("/dev/nbd", StringComparison.Ordinal) ? NbdExportOf(input)?.Image : Map(input);
            if (file == null || !File.Exists(file))
            {
                stderr.WriteLine($"dd: failed to open '{input}': No such device or address");
                return 1;
            }
            string iflag = Opt(words, "iflag") ?? "";
            long bs = ParseSize(Opt(words, "bs") ?? "512");
            long skip = long.Parse(Opt(words, "skip") ?? "0", CultureInfo.InvariantCulture) * (iflag.Contains("skip_bytes") ? 1 : bs);
            string countText = Opt(words, "count");
            using var source = File.OpenRead(file);
            long count = countText == null ? source.Length - skip : long.Parse(countText, CultureInfo.InvariantCulture) * (iflag.Contains("count_bytes") ? 1 : bs);
            source.Position = skip;
            var block = new byte[Math.Min(bs, 1 << 20)];
            while (count > 0)
            {
                ct.ThrowIfCancellationRequested();
                int n = source.Read(block, 0, (int)Math.Min(block.Length, count));
                if (n <= 0) break;
                stdout.Write(block, 0, n);
                count -= n;
            }
            return 0;
        }

        private static long ParseSize(string s)
        {
            long unit = char.ToUpperInvariant(s[s.Length - 1]) switch { 'K' => 1024, 'M' => 1 << 20, 'G' => 1 << 30, _ => 1 };
            return long.Parse(unit == 1 ? s : s.Substring(0, s.Length - 1), CultureInfo.InvariantCulture) * unit;
        }

        // ----- pvesh -----

        private int Pvesh(List<string> words, Stream stdout, TextWriter stderr)
        {
            string api = words[2];
            object result = null;
            var parts = api.Trim('/').Split('/');
            if (api == "/version")
            {
                result = new Dictionary<string, object> { ["release"] = Release, ["version"] = Version, ["repoid"] = "standin" };
            }
            else if (api == "/cluster/status")
            {
                result = new[] { new Dictionary<string, object> { ["id"] = "node/" + Node, ["name"] = Node, ["type"] = "node", ["ip"] = Ip, ["online"] = 1, ["local"] = 1, ["nodeid"] = 1 } };
            }
            else if (api == "/cluster/resources")
            {
                result = Resources();
            }
            else if (parts.Length >= 4 && parts[0] == "nodes" && parts[1] == Node)
            {
                if (parts[2] == "qemu" && long.TryParse(parts[3], out long vmid) && File.Exists(ConfPath(vmid)))
                {
                    if (parts.Length == 5 && parts[4] == "config")
                    {
                        // As the PVE API types them: integer and boolean options are numbers, the rest strings.
                        var conf = ReadConf(vmid).ToDictionary(kv => kv.Key, kv => long.TryParse(kv.Value, NumberStyles.None, CultureInfo.InvariantCulture, out long n) && !StringOptions.Contains(kv.Key) ? n : (object)kv.Value);
                        conf["digest"] = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(File.ReadAllBytes(ConfPath(vmid)))).Replace("-", "").ToLowerInvariant();
                        result = conf;
                    }
                    else if (parts.Length == 6 && parts[5] == "current")
                    {
                        // Status is always reported as stopped, whereas real PVE reports the VM's
                        // actual run state.
                        result = new Dictionary<string, object> { ["vmid"] = vmid, ["name"] = VmName(vmid), ["status"] = "stopped", ["qmpstatus"] = "stopped" };
                    }
                }
                else if (parts[2] == "storage" && Storages.FirstOrDefault(s => s.Id == parts[3]) is { } storage && parts.Length == 5 && parts[4] == "content")
                {
                    string dir = Map(storage.Path + "/images");
                    result = (Directory.Exists(dir) ? Directory.GetFiles(dir, "*.raw", SearchOption.AllDirectories) : new string[0]).Select(f => new Dictionary<string, object>
                    {
                        ["volid"] = storage.Id + ":" + Path.GetFileName(Path.GetDirectoryName(f)) + "/" + Path.GetFileName(f),
                        ["vmid"] = long.Parse(Path.GetFileName(Path.GetDirectoryName(f)), CultureInfo.InvariantCulture),
                        ["format"] = "raw", ["content"] = "images", ["size"] = new FileInfo(f).Length, ["used"] = new FileInfo(f).Length,
                    }).ToArray();
                }
            }
            if (result == null)
            {
                stderr.WriteLine($"No '{api}' on this host");
                return 2;
            }
            Write(stdout, JsonSerializer.Serialize(result) + "\n");
            return 0;
        }

        private static readonly HashSet<string> StringOptions = new() { "memory", "name", "description", "tags", "boot" };

        private string VmName(long vmid) => ReadConf(vmid).FirstOrDefault(kv => kv.Key == "name").Value ?? "VM" + vmid;

        private List<Dictionary<string, object>> Resources()
        {
            var r = new List<Dictionary<string, object>>
            {
                new() { ["id"] = "node/" + Node, ["type"] = "node", ["node"] = Node, ["status"] = "online", ["maxdisk"] = Storages.Sum(s => s.Size) },
            };
            foreach (var s in Storages)
            {
                r.Add(new() { ["id"] = $"storage/{Node}/{s.Id}", ["type"] = "storage", ["storage"] = s.Id, ["node"] = Node, ["content"] = s.Content, ["plugintype"] = s.Type, ["status"] = "available", ["maxdisk"] = s.Size, ["disk"] = UsedBytes(s) });
            }
            foreach (long vmid in VmIds)
            {
                r.Add(new() { ["id"] = "qemu/" + vmid, ["type"] = "qemu", ["vmid"] = vmid, ["name"] = VmName(vmid), ["node"] = Node, ["status"] = "stopped", ["template"] = 0, ["maxdisk"] = Disks(vmid).Sum(d => File.Exists(d.File) ? new FileInfo(d.File).Length : 0) });
            }
            return r;
        }

        // ----- qm -----

        private int Qm(List<string> words, Stream stdout, TextWriter stderr)
        {
            if (words[1] == "disk")
            {
                // This only checks that the VM exists, unlike real qm disk subcommands, which
                // change the VM's disks.
                return File.Exists(ConfPath(long.Parse(Opt(words, "--vmid"), CultureInfo.InvariantCulture))) ? 0 : 2;
            }
            long vmid = long.Parse(words[2], CultureInfo.InvariantCulture);
            if (words[1] == "create")
            {
                if (File.Exists(ConfPath(vmid)) || !Storages.Any(s => s.Id == Opt(words, "--storage")))
                {
                    stderr.WriteLine($"unable to create VM {vmid}: config file already exists or no such storage");
                    return 2;
                }
                // Only a meta line is written and the other options are dropped, whereas real qm
                // create stores the given options in the configuration.
                File.WriteAllText(ConfPath(vmid), "meta: creation-qemu=standin,ctime=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + "\n");
                return 0;
            }
            if (words[1] != "set" || !File.Exists(ConfPath(vmid)))
            {
                stderr.WriteLine($"Configuration file 'nodes/{Node}/qemu-server/{vmid}.conf' does not exist");
                return 2;
            }
            var conf = ReadConf(vmid);
            for (int i = 3; i + 1 < words.Count; i += 2)
            {
                string key = words[i].TrimStart('-'), value = words[i + 1];
                if (DiskKey.IsMatch(key) && value.Contains("import-from="))
                {
                    value = ImportDisk(vmid, value, stdout);
                }
                int at = conf.FindIndex(kv => kv.Key == key);
                if (at >= 0) conf[at] = new KeyValuePair<string, string>(key, value);
                else conf.Add(new KeyValuePair<string, string>(key, value));
            }
            WriteConf(vmid, conf);
            return 0;
        }

        /// <summary>"storage:0,import-from=/path,..." allocates the VM's next disk on that storage and copies the image in.</summary>
        private string ImportDisk(long vmid, string value, Stream stdout)
        {
            var attrs = value.Split(',').ToList();
            string storage = attrs[0].Substring(0, attrs[0].IndexOf(':'));
            string source = Map(attrs.Single(a => a.StartsWith("import-from=", StringComparison.Ordinal)).Substring("import-from=".Length));
            int k = 0;
            while (File.Exists(VolumeFile($"{storage}:{vmid}/vm-{vmid}-disk-{k}.raw"))) k++;
            string volume = $"{storage}:{vmid}/vm-{vmid}-disk-{k}.raw";
            Directory.CreateDirectory(Path.GetDirectoryName(VolumeFile(volume)));
            // The import is a plain byte copy, so the source must already be raw, unlike real
            // import-from, which converts the image from its own format.
            File.Copy(source, VolumeFile(volume));
            Write(stdout, $"transferred {new FileInfo(source).Length} bytes to {volume}\n");
            attrs.RemoveAll(a => a.StartsWith("import-from=", StringComparison.Ordinal) || a.StartsWith("size=", StringComparison.Ordinal));
            attrs[0] = volume;
            attrs.Add("size=" + new FileInfo(source).Length.ToString(CultureInfo.InvariantCulture));
            return string.Join(",", attrs);
        }
    }
}
