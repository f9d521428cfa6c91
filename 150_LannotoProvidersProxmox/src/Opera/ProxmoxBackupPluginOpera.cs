/*
 * Runs a VM backup on a Proxmox host through vzdump and its backup provider plugin, driven over
 * SSH. socat listens on a per-VM Unix socket before vzdump starts, and the plugin then exchanges
 * one JSON message per line with this class in a fixed order: backup_init, backup_get_mechanism,
 * backup_vm_query_incremental and backup_vm, with backup_cleanup following once the data has been
 * read. Each volume is exported over NBD, attached read-only to a free /dev/nbdN with qemu-nbd,
 * and read through NbdStream, with ComboStream merging in the previous backup's data for clean
 * extents. A JSON state file in the host storage records the volumes and bitmap actions, so the
 * next run can decide whether dirty bitmaps may be reused. Callers must use PrepareForBackup, then
 * StartHostBackup, then the per-device queries and OpenBackupStream, and finally FinishHostBackup,
 * because each step relies on fields filled by the one before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Lannoto.Common.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera.Data;
using Lannoto.Providers.Proxmox.Opera.IO;
using Lannoto.Providers.Ssh;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

using MoreLinq.Extensions;

using Renci.SshNet;

#nullable enable

namespace Lannoto.Providers.Proxmox.Opera {
  public sealed class ProxmoxBackupPluginOpera : ProxmoxBackupOpera, IBackupOpera {
    /// <summary>
    /// Hosts below 8.4 are rejected by the constructor, after the fields have been assigned and the
    /// instance traced.
    /// </summary>
    public static readonly Version MinSupportedHostVersion = new(8, 4);

    /// <summary>
    /// A null pveVersion throws ArgumentNullException before the version comparison, so the check
    /// against MinSupportedHostVersion never sees null.
    /// </summary>
    public ProxmoxBackupPluginOpera(
      ConnectionInfo sshConnectionInfo,
      string? node,
      long vmId,
      DateTime? previousBackupTimestampUtc,
      bool allowIncremental,
      Version pveVersion,
      IProxmoxControllerOptions proxmoxOptions,
      ITraceSource tracer
      )
      : base(node, vmId, sshConnectionInfo, proxmoxOptions, tracer) {
      _previousBackupTimestampUtc = previousBackupTimestampUtc;
      _allowIncremental = allowIncremental;
      _hostVersion = pveVersion ?? throw new ArgumentNullException(nameof(pveVersion));

      Tracer.Info("Opera", this, this);

      if (pveVersion < MinSupportedHostVersion) {
        throw new NotSupportedException($"PVE version {pveVersion} is not supported");
      }
    }

    /// <summary>
    /// The previous backup timestamp may be null, and it is then stored as a null entry despite the
    /// null-forgiving operator.
    /// </summary>
    public override void RenderTo(IDictionary<string, object> props) {
      base.RenderTo(props);
      props["PrevBackupVersion"] = _previousBackupTimestampUtc!;
    }

    private const string _HostVmBackupStateFilePattern = "backup-state-{0}.json";
    /// <summary>
    /// The runtime directory is formatted with the VM id, so VM 101 gets a directory ending in
    /// backup-101, which holds the socket and the qemu-nbd pid files.
    /// </summary>
    private const string _HostRuntimeBaseDirPattern = "/run/dorvilin-vmb/backup-{0}";
    private const string _HostUdsName = "ipc.sock";
    private readonly DateTime? _previousBackupTimestampUtc;
    private readonly bool _allowIncremental;
    private readonly Version _hostVersion;

    /// <summary>
    /// This is set only by HandleBackupInit, and HostVmBackupStateFilePath dereferences it with
    /// "!", so state file paths are valid only after backup_init has been handled.
    /// </summary>
    private string? _hostStoragePath;

    private string HostRuntimeBaseDir => string.Format(CultureInfo.InvariantCulture, _HostRuntimeBaseDirPattern, _vmId);

    private string HostUdsPath => LinuxPaths.Combine(HostRuntimeBaseDir, _HostUdsName);

    private string HostVmBackupStateFilePath => LinuxPaths.Combine(_hostStoragePath!, string.Format(CultureInfo.InvariantCulture, _HostVmBackupStateFilePattern, _vmId));

    /// <summary>
    /// The old state is loaded from the host file during backup_vm_query_incremental. The new one
    /// is built from that request and its reply, and is written back only after a fully successful
    /// backup.
    /// </summary>
    private HostVmBackupState? _oldHostVmBackupState;
    private HostVmBackupState? _newHostVmBackupState;

    private BackupVmRequestPayload? _vmBackupRequestPayload;
    private VmConfiguration? _vmConfig;
    /// <summary>
    /// This sums ComboStream.Consumed as each backup stream is disposed, and is reported to the
    /// plugin in the backup_cleanup reply.
    /// </summary>
    private long _totalBytesConsumed = 0;

    private InteractiveCommand? _udsCmd;
    private LineReader? _udsReader;
    private LineWriter? _udsWriter;
    private InteractiveCommand? _vzCmd;
    private Task? _vzMonitor;
    private const string HostNbdDevicePrefix = "/dev/nbd";
    private static string GetHostNbdDevice(long n) => HostNbdDevicePrefix + n.ToString(CultureInfo.InvariantCulture);
    private string? HostNbdDevice => _hostNbdDeviceNumber >= 0 ? GetHostNbdDevice(_hostNbdDeviceNumber) : null;
    /// <summary>
    /// A value of -1 means no device has been chosen yet, and HostNbdDevice is then null. For
    /// example, 3 gives /dev/nbd3. Once chosen, the number is kept for every later volume of this
    /// backup.
    /// </summary>
    private long _hostNbdDeviceNumber = -1;

    /// <summary>
    /// For device 3 this is nbd3.pid in the runtime directory, which is the name NbdPidFilePattern
    /// recognises when stale devices are cleaned up.
    /// </summary>
    private string? HostNbdPidPath => LinuxPaths.Combine(HostRuntimeBaseDir, FormattableString.Invariant($"nbd{_hostNbdDeviceNumber}.pid"));

    /// <summary>
    /// Both caches live for the instance. The first is keyed by NBD socket path and the second by
    /// device name, so each nbdinfo query and each VolumeInfo is built at most once.
    /// </summary>
    private readonly Dictionary<string, NbdInfoList> _nbdInfos = new();
    private readonly Dictionary<string, VolumeInfo> _volumeDetails = new();

    /// <summary>
    /// Every line from the stream goes to debug tracing with the prefix. The continuation has no
    /// options, so "&lt;&lt;Closed&gt;&gt;" is logged however the broadcast task ends.
    /// </summary>
    private Task CreateTraceLineStreamTask(ControlledStream stream, string? prefix, CancellationToken cancellation) {
      LineBroadcaster broadcaster = new();

      broadcaster.Subscribe((string line, CancellationToken _) => {
        Tracer.Debug(prefix + line, this);
      });

      return broadcaster.CreateBroadcastLinesTask(stream, cancellation).ContinueWith((_) => {
        Tracer.Debug(prefix + "<<Closed>>", this);
      });
    }

    /// <summary>
    /// socat bridges the Unix socket to this SSH command's stdio, so lines the plugin writes to the
    /// socket arrive on OutputStream and lines written to InputStream reach the plugin. Exit code
    /// 143 is counted as normal, because it is the shell status for a process ended by SIGTERM,
    /// which is what kill in Cleanup sends by default.
    /// </summary>
    private InteractiveCommand StartUds() {
      Lannoto.Providers.Ssh.SshCommandProfile profile = Lannoto.Providers.Ssh.SshCommandProfile.ReasonableInteractive with {
        OutcomeClassifier = (Renci.SshNet.SshCommand cmd) => Lannoto.Providers.Ssh.SshCommandOutcome.StandardOutcomeClassifier(cmd, [0, 143]),
      };

      InteractiveCommand udsCmd = Ssh.StartInteractiveCommand($"socat UNIX-LISTEN:{HostUdsPath},mode=660 STDIO", profile);
      _ = CreateTraceLineStreamTask(udsCmd.ExtendedOutputStream, "uds-ext: ", udsCmd.ReleasedCancellation);

      return udsCmd;
    }

    /// <summary>
    /// Reads exactly one line and requires it to be a Request carrying the expected msgId. A null
    /// line means the socket stream closed and becomes EndOfStreamException. Every failure is
    /// traced together with the raw line and then rethrown.
    /// </summary>
    private Message? ReadUdsRequest(LineReader reader, string msgId, CancellationToken cancellation, out string? line, TimeSpan? timeout = null) {
      line = null;
      try {
        Tracer.Trace("Read " + msgId, this);

        line = reader.ReadLine(cancellation, timeout);

        if (line == null) {
          throw new EndOfStreamException();
        }

        Message msg = Message.Deserialize(line);

        if (msg.MsgId != msgId) {
          throw new InvalidDataException("Invalid message");
        }

        if (msg.Flow != MessageFlow.Request) {
          throw new InvalidDataException("Invalid flow");
        }

        return msg;
      } catch (Exception e) {
        Tracer.Error("Failed to read message", new Dictionary<string, object?> { { "msgId", msgId }, { "line", line } }, e, this);
        throw;
      }
    }

    /// <summary>
    /// Deserialization errors are traced with the raw line that was read, so a malformed payload
    /// can be told apart from a transport failure in ReadUdsRequest.
    /// </summary>
    private T ReadUdsRequestPayload<T>(LineReader reader, string msgId, CancellationToken cancellation, TimeSpan? timeout = null) {
      Message msg = ReadUdsRequest(reader, msgId, cancellation, out var line, timeout!)!;

      try {
        T payload = msg.DeserializePayload<T>()!;
        Tracer.Trace("Received " + payload!.GetType().Name, payload, this);

        return payload;
      } catch (Exception e) {
        Tracer.Error("Failed to interpret payload", new Dictionary<string, object?> { { "msgId", msgId }, { "line", line } }, e, this);
        throw;
      }
    }

    /// <summary>
    /// Each reply is serialized as a single line with Reply flow and carries the same msgId as the
    /// request it answers.
    /// </summary>
    private void WriteUdsReply(LineWriter writer, string msgId, CancellationToken cancellation, object? payload = null, TimeSpan timeout = default) {
      Message msg = new(msgId, payload, MessageFlow.Reply);

      Tracer.Trace("Write " + msgId, payload, this);

      string s = msg.Serialize();

      writer.WriteLine(s, cancellation, timeout);
    }

    /// <summary>
    /// The interpolated string turns {{0}} into a literal {0}, which QuoteCommand then fills with
    /// the quoted fleecing option, for example enabled=1,storage=local. Output is uncompressed, and
    /// the command timeout is five minutes. Both stdout and stderr are traced.
    /// </summary>
    private InteractiveCommand StartPlugin(string fleecingStorage) {
      string cmd = SshSession.QuoteCommand(FormattableString.Invariant($"vzdump {_vmId} --storage 'dorvilin-vmb-store' --fleecing {{0}} --notification-mode  notification-system --compress 0"), "enabled=1,storage=" + fleecingStorage);

      SshCommandProfile profile = SshCommandProfile.ReasonableInteractive with {
        CommandTimeout = TimeSpan.FromMinutes(5),
      };

      InteractiveCommand r = Ssh.StartInteractiveCommand(cmd, profile);
      _ = CreateTraceLineStreamTask(r.ExtendedOutputStream, "vzd-ext: ", r.ReleasedCancellation);
      _ = CreateTraceLineStreamTask(r.OutputStream, "vzd-out: ", r.ReleasedCancellation);

      return r;
    }

    /// <summary>
    /// Any socat process holding the socket path is killed, and the socket file is then removed so
    /// socat can bind it again. Exit code 123 is accepted because xargs returns it when one of the
    /// kill invocations fails, for example when the process has already exited.
    /// </summary>
    private void Cleanup(CancellationToken cancellation) {
      Ssh.ExecuteCommand(@"lsof | grep -E '^socat\b.* " + HostUdsPath + @"\b' | awk '{ print $2 }' | xargs -r kill",
        SshCommandProfile.ReasonableSync with {
          SuccessExitCodes = [0, 123],
          Cancellation = cancellation,
        });

      _ = Ssh.Shell.Remove(HostUdsPath, SshCommandProfile.ReasonableSync with { Cancellation = cancellation }, "-f");
    }

    /// <summary>
    /// The order matters: stale socat processes and the socket are cleared, the runtime directory
    /// is created, and then plugin compatibility, storage availability and installation ownership
    /// are checked. Each failed check is traced and throws. Loading the nbd module last makes the
    /// /dev/nbd* devices exist for FindFreeNbdDeviceNumber.
    /// </summary>
    public override void PrepareForBackup(Guid sblInstallationStoreId, CancellationToken cancellation) {
      base.PrepareForBackup(sblInstallationStoreId, cancellation);

      Cleanup(cancellation);

      SshCommandProfile sshProfile = SshCommandProfile.ReasonableSync with {
        Cancellation = cancellation,
      };

      _ = Ssh.ExecuteCommand(SshSession.QuoteCommand("mkdir -m=770 -p {0}", HostRuntimeBaseDir), sshProfile);

      if (Installers.ProxmoxPluginManager.PluginValidator.IsPluginCompatible(Ssh, sshProfile) == false) {
        Tracer.Error($"VMB plugin is not compatible", this);
        throw new NotSupportedException("VMB plugin is not compatible");
      }

      if (!Installers.ProxmoxPluginManager.PluginValidator.IsPluginStorageAvailable(GetPveResources(sshProfile), _node)) {
        Tracer.Error("Storage dorvilin-vmb-store is not available", this);
        throw new NotSupportedException("VMB store is not available");
      }

      if (Installers.ProxmoxPluginManager.PluginValidator.IsOwner(Ssh, sshProfile, sblInstallationStoreId) == false) {
        Tracer.Error($"VMB {nameof(sblInstallationStoreId)}: {sblInstallationStoreId} is not the owner of this Proxmox.", this);
        throw new Lannoto.Providers.Proxmox.Errors.ProxmoxException(Lannoto.Providers.Proxmox.Errors.ProxmoxException.Codes.OwnershipViolation);
      }

      _ = Ssh.ExecuteCommand("modprobe nbd", sshProfile);
    }

    /// <summary>
    /// Disconnects a qemu-nbd left over from an earlier run, but only when the pid read from its
    /// pid file belongs to a qemu-nbd whose --pid argument is that same file. This leaves alone a
    /// process that happens to reuse the pid. Every pid file found is deleted in the finally block,
    /// whether or not it matched, and any overall failure is only logged as a warning.
    /// </summary>
    private void TryDisconnectStaleNbds(CancellationToken cancellation) {
      try {
        string[] pidFiles = Ssh.ExecuteCommand(Lannoto.Providers.Ssh.SshSession.QuoteCommand("find {0} -maxdepth 1 -type f -name 'nbd*.pid'", HostRuntimeBaseDir), SshCommandProfile.ReasonableSync with { Cancellation = cancellation })
          .Command.Result.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        foreach (string pidFile in pidFiles) {
          try {
            Tracer.Verbose("Processing: " + pidFile, this);

            Match nbdPathMatch = NbdPidFilePattern.Match(pidFile);

            // NumberStyles.None rejects signs and whitespace, and the regex already limits the
            // number to three digits, so the range check matches the device limit in
            // GetAllNbdDeviceNumbers.
            if (nbdPathMatch.Success && long.TryParse(nbdPathMatch.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out long nbdNumber) && nbdNumber < 1000) {
              string pid = Ssh.ExecuteCommand(SshSession.QuoteCommand("cat {0}", pidFile), SshCommandProfile.ReasonableSync with { Cancellation = cancellation })
                .Command.Result.Trim([' ', '\r', '\n']);

              string psInfo = Ssh.ExecuteCommand(SshSession.QuoteCommand("ps --pid {0} -o pid=,cmd=", pid), SshCommandProfile.ReasonableSync with { Cancellation = cancellation })
                .Command.Result;

              Match psInfoMatch = NbdPsInfoPattern.Match(psInfo);

              // Group 2 is the --pid file of the running process and group 1 is its --connect
              // device, which is the device that gets disconnected.
              if (psInfoMatch.Success && StringComparer.Ordinal.Equals(pidFile, psInfoMatch.Groups[2].Value)) {
                string nbdDevice = psInfoMatch.Groups[1].Value;

                Tracer.Debug("Disconnecting: " + nbdDevice, this);
                _ = Ssh.ExecuteCommand(SshSession.QuoteCommand("qemu-nbd -d {0}", nbdDevice), SshCommandProfile.ReasonableSync with { Cancellation = cancellation });
              }
            }
          } finally {
            Tracer.Verbose("Deleting: " + pidFile, this);
            // The removal profile carries no cancellation token, so the pid file is removed even
            // when the surrounding work was cancelled.
            _ = Ssh.Shell.Remove(pidFile, SshCommandProfile.ReasonableSync with { CommandFlags = SshCommandFlags.Critical }, "-f");
          }
        }
      } catch (Exception e) {
        Tracer.Warn($"Failed disconnecting stale NBDs", e, this);
      }
    }

    /// <summary>
    /// For example, a path ending in /nbd7.pid matches with group 1 equal to 7. A name such as
    /// nbd1234.pid does not match.
    /// </summary>
    private static readonly Regex NbdPidFilePattern = new("/nbd([0-9]{1,3})\\.pid$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// For a ps line like " 4321 qemu-nbd --connect=/dev/nbd7 --format=raw -r uri
    /// --pid=/run/x/nbd7.pid", group 1 is /dev/nbd7 and group 2 is /run/x/nbd7.pid. The --pid
    /// option has to be the last argument for the line to match.
    /// </summary>
    private static readonly Regex NbdPsInfoPattern = new(" +qemu-nbd +--connect=([^ \r\n]+) .*--pid=([^ \r\n]+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The 10-minute read timeout covers vzdump's startup before it sends its first message. The
    /// request must name this VM id as a string and the expected storage, and it must come from a
    /// compatible plugin version. Its storage path must already exist on the host.
    /// </summary>
    private void HandleBackupInit(CancellationToken cancellation, LineReader udsReader, LineWriter udsWriter) {
      var req = ReadUdsRequestPayload<BackupInitRequestPayload>(udsReader, "backup_init", cancellation, TimeSpan.FromMinutes(10));

      if (req.VmId != _vmId.ToString(CultureInfo.InvariantCulture) ||
        req.Storage != "dorvilin-vmb-store" ||
        Installers.ProxmoxPluginManager.PluginValidator.IsPluginCompatible(req.BackupProviderPluginVersion) == false) {
        throw new NotSupportedException("Unexpected backup_init request");
      }

      if (!Ssh.Shell.DirectoryExists(req.StoragePath, SshCommandProfile.ReasonableSync)) {
        throw new InvalidOperationException("Storage path does not exist");
      }

      _hostStoragePath = req.StoragePath;

      // Stale NBD devices are cleared here because the runtime directory is now known to exist,
      // and the clearing happens before the reply lets the plugin move on.
      TryDisconnectStaleNbds(cancellation);

      BackupInitReplyPayload reply = new() {
        VmbVersion = GetType().Assembly.GetName().Version!.ToString(),
      };

      WriteUdsReply(udsWriter, "backup_init", cancellation, reply, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// The request payload is ignored. Replying "nbd" makes the plugin export the volumes as NBD
    /// sockets, which GetNbdInfo and ConnectNbdDevice rely on later.
    /// </summary>
    private void HandleBackupGetMechanism(CancellationToken cancellation, LineReader udsReader, LineWriter udsWriter) {
      _ = ReadUdsRequest(udsReader, "backup_get_mechanism", cancellation, out _, TimeSpan.FromMinutes(10));

      var reply = new BackupGetMechanismReplyPayload {
        Mechanism = "nbd",
      };

      WriteUdsReply(udsWriter, "backup_get_mechanism", cancellation, reply, TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// A missing state file and an unreadable one are both treated as having no previous state,
    /// which forces "new" for every volume. An empty volume list aborts the backup.
    /// </summary>
    private void HandleBackupVmQueryIncremental(CancellationToken cancellation, LineReader udsReader, LineWriter udsWriter) {
      var req = ReadUdsRequestPayload<BackupVmQueryIncrementalRequestPayload>(udsReader, "backup_vm_query_incremental", cancellation, TimeSpan.FromMinutes(10));

      if (req.Volumes == null || !req.Volumes.Keys.Any()) {
        throw new NotSupportedException("There are no volumes to backup");
      }

      string oldStateInfo;
      var sshProfile = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };

      if (!Ssh.Shell.FileExists(HostVmBackupStateFilePath, sshProfile)) {
        oldStateInfo = "Not found";
      } else {
        try {
          var catCmd = Ssh.ExecuteCommand(SshSession.QuoteCommand("cat {0}", HostVmBackupStateFilePath), sshProfile);
          _oldHostVmBackupState = HostVmBackupState.Deserialize(catCmd.Command.Result);
          oldStateInfo = "Loaded";
        } catch (Exception e) {
          Tracer.Warn("Failed reading the VM backup state", e);
          oldStateInfo = "Unreadable";
        }
      }

      var oldVolumes = _oldHostVmBackupState?.Volumes ?? new Dictionary<string, PluginVolumeInfo>();
      var prevUsage = _oldHostVmBackupState?.BitmapActions ?? new Dictionary<string, string>();

      var stateInfo = new Dictionary<string, object?> {
        { "File info", oldStateInfo },
        { "Content", _oldHostVmBackupState },
        { "Last successful", _previousBackupTimestampUtc },
      };

      BackupVmQueryIncrementalReplyPayload reply = new();

      if (_allowIncremental) {
        // Bitmaps may be reused only when the state file's LastVersion is UTC and equals the last
        // successful backup timestamp. A null previous timestamp, or a state saved by any other
        // run, counts as changed.
        bool changed = !(_oldHostVmBackupState?.LastVersion?.Kind == DateTimeKind.Utc &&
          _oldHostVmBackupState.LastVersion.Value == _previousBackupTimestampUtc);

        if (changed) {
          Tracer.Trace(_previousBackupTimestampUtc == null ? TraceLevel.Info : TraceLevel.Warn, "Last backup state requires a full backup", stateInfo, this);
        } else {
          Tracer.Info("Last backup state allows an incremental backup", stateInfo, this);
        }

        reply.BitmapActions = [];

        foreach (var volume in req.Volumes) {
          prevUsage.TryGetValue(volume.Key, out string? prevBitmapAction);
          // For example, with unchanged state, volume scsi0 listed in the old state with action
          // "use" gets "use", while a newly added scsi1 gets "new". Any previous action other than
          // "new" or "use" also forces "new".
          var st = (changed || !oldVolumes.ContainsKey(volume.Key)) || prevBitmapAction is not ("new" or "use") ? "new" : "use";
          reply.BitmapActions.Add(volume.Key, st);
        }
      } else {
        Tracer.Info("Incremental backup (CBT) is disabled", stateInfo, this);
      }

      WriteUdsReply(udsWriter, "backup_vm_query_incremental", cancellation, reply, TimeSpan.FromMinutes(1));

      // When incremental backup is disabled, BitmapActions is left unset in both the reply and the
      // new state. LastVersion is filled in only by SaveHostVmBackupStateFile.
      _newHostVmBackupState = new HostVmBackupState { Volumes = req.Volumes, BitmapActions = reply.BitmapActions! };
    }

    /// <summary>
    /// The backup_vm request is read here but deliberately not answered. Its reply is sent by
    /// FinishHostBackup after all data has been read, so the plugin keeps its NBD exports open for
    /// the whole transfer.
    /// </summary>
    private void StartBackupVm(CancellationToken cancellation, LineReader udsReader, LineWriter udsWriter) {
      var req = ReadUdsRequestPayload<BackupVmRequestPayload>(udsReader, "backup_vm", cancellation, TimeSpan.FromMinutes(10));

      _vmBackupRequestPayload = req;
      _vmConfig = new(req.VmConfig);

      if (Lannoto.Common.Tracing.Tracer.IsEnabledFor(TraceLevel.Verbose)) {
        Dictionary<string, object?> incrBackupDetails = [];

        // The size is right-aligned in 14 characters, so 1073741824 with "use" becomes four
        // spaces, the number, a space and "use".
        string FormatActionAndSize(string? action, long? size) {
          return $"{size,14} {action}";
        }

        void PopulateHostVmBackupState(HostVmBackupState? vmBackupState, string volumeName, string stateName, Dictionary<string, object?> volDetails) {
          if (vmBackupState != null) {
            _ = vmBackupState.Volumes.TryGetValue(volumeName, out var volInfo);
            string? bitmapAction = null;
            _ = vmBackupState.BitmapActions?.TryGetValue(volumeName, out bitmapAction);
            volDetails.Add(stateName, FormatActionAndSize(bitmapAction, volInfo?.Size));
          }
        }

        foreach (var kvp in _vmBackupRequestPayload.BackupVolumes) {
          Dictionary<string, object?> volDetails = [];
          PopulateHostVmBackupState(_oldHostVmBackupState, kvp.Key, "OldState", volDetails);
          PopulateHostVmBackupState(_newHostVmBackupState, kvp.Key, "NewState", volDetails);
          if (_vmBackupRequestPayload.BackupVolumes.TryGetValue(kvp.Key, out var payloadBackupVol)) {
            volDetails["Effective"] = FormatActionAndSize(payloadBackupVol?.BitmapMode, payloadBackupVol?.Size);
          }
          if (volDetails.Any()) {
            incrBackupDetails.Add(kvp.Key, volDetails);
          }
        }

        Lannoto.Common.Tracing.Tracer.Debug("Incremental backup parameters", incrBackupDetails, this);
      }
    }

    /// <summary>
    /// Produces one drive per volume in the new state, matched to the VM config setting with the
    /// same QM device name. Single throws if there is no such setting or more than one. The size
    /// comes from the plugin's volume data, and the storage id is the first part of the volume id.
    /// </summary>
    public IList<IVmDevice> QueryDevicesToBackup() {
      List<IVmDevice> r = [];

      foreach (var kvp in _newHostVmBackupState!.Volumes) {
        var setting = _vmConfig!.Settings.Single(setting => setting.QmDeviceName == kvp.Key);
        var file = setting.File!;
        var vmDrive = new VmDrive(setting.Name, file, PveUtil.SplitVolumeId(setting.File!).Item1, kvp.Value.Size);
        r.Add(vmDrive);
      }

      return r;
    }

    /// <summary>
    /// socat must be listening before vzdump starts so the plugin can connect to the socket. The
    /// reader and writer leave the command streams open, so each stream is closed only when its
    /// command is released. The messages are handled in the order the plugin sends them.
    /// </summary>
    public void StartHostBackup(string? fleecingStorage, CancellationToken cancellation) {
      _udsCmd = StartUds();
      _releaser.AddReleasable(_udsCmd, null);

      // Each releasable is registered right after it is created, so a later failure in this method
      // still has everything created so far released.
      _udsReader = new LineReader(_udsCmd.OutputStream, leaveOpen: true);
      _releaser.AddReleasable(_udsReader, null);
      _udsWriter = new LineWriter(_udsCmd.InputStream, lineEnding: LineWriter.LineEndingLF, leaveOpen: true);
      _releaser.AddReleasable(_udsWriter, null);

      _vzCmd = StartPlugin(fleecingStorage!);
      _releaser.AddReleasable(_vzCmd, null);
      _vzMonitor = MonitorVzdumpStatus();

      // Each step blocks until its request arrives. If vzdump fails, the monitor's continuation
      // disposes the socat command, which tears down the socket these reads depend on.
      HandleBackupInit(cancellation, _udsReader, _udsWriter);
      HandleBackupGetMechanism(cancellation, _udsReader, _udsWriter);
      HandleBackupVmQueryIncremental(cancellation, _udsReader, _udsWriter);
      StartBackupVm(cancellation, _udsReader, _udsWriter);
    }

    /// <summary>
    /// LastVersion is stamped with this backup's version time, which the next run compares with its
    /// own previous backup timestamp. The JSON is piped into install from stdin, creating a
    /// root-owned file with mode 640. A failure is only logged, and the method returns false.
    /// </summary>
    private bool SaveHostVmBackupStateFile() {
      try {
        _newHostVmBackupState!.LastVersion = _backupVersionTimeUtc;
        string stateJson = _newHostVmBackupState.Serialize();
        MemoryStream ms = new();
        using StreamWriter writer = new(ms);
        writer.Write(stateJson);
        writer.Flush();
        ms.Position = 0;

        using InteractiveCommand cmd = Ssh.StartInteractiveCommand(SshSession.QuoteCommand("install -m 640 -o root -g root /dev/stdin {0}", HostVmBackupStateFilePath), SshCommandProfile.ReasonableInteractive);
        using var inputStream = cmd.InputStream;
        // Copying uses no cancellation and a one-minute timeout, so the state file is written even
        // if the backup's token has been cancelled.
        ControlledStream.CopyTo(ms, inputStream, 1024, CancellationToken.None, TimeSpan.FromMinutes(1));
        inputStream.Flush();
        inputStream.Close();

        cmd.SetSuccessful();
        cmd.Release();

        return true;
      } catch (Exception e) {
        Tracer.Warn($"Failed saving backup state file", e, this);
        return false;
      }
    }

    /// <summary>
    /// Removing the state file makes the next run's incremental query answer "new" for every
    /// volume, which forces a full backup.
    /// </summary>
    private void DeleteHostVmBackupStateFile() {
      _ = Ssh.Shell.Remove(HostVmBackupStateFilePath, SshCommandProfile.ReasonableSync with { CommandFlags = SshCommandFlags.Critical }, "-f");
    }

    /// <summary>
    /// Polls vzdump's exit status every five seconds until it exits or is released. A non-zero exit
    /// cancels and releases the command. SshCommandException is not caught, so it faults the task,
    /// and TransformError later uses that fault.
    /// </summary>
    private Task MonitorVzdumpStatus() {
      Task monitor = Task.Run(async () => {
        try {
          int? exitStatus = _vzCmd!.ExitStatus;

          while (!_vzCmd.ReleasedCancellation.IsCancellationRequested && exitStatus == null) {
            await Task.Delay(5000);
            exitStatus = _vzCmd.ExitStatus;

            if (exitStatus != null && exitStatus != 0) {
              Tracer.Warn($"vzdump ended with status code {exitStatus}", this);
              _vzCmd.Cancel(false);
              _vzCmd.Release();
            }
          }
        } catch (Exception e) when (e is not SshCommandException) {
          Tracer.Warn("vzdump status monitor failed", e, this);
        }
      });

      // The continuation runs only when the monitor faults. If the fault is an SshCommandException
      // for the vzdump command itself, the socat command is disposed as well.
      _ = monitor.ContinueWith((Task task) => {
        if (task.Exception!.All().OfType<SshCommandException>().FirstOrDefault()?.CommandOutcome.CommandName.Equals(_vzCmd?.Outcome.CommandName) ?? false) {
          _udsCmd!.Dispose();
        }
      }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

      return monitor;
    }

    /// <summary>
    /// The order follows the plugin protocol. The NBD device is disconnected first, and a failure
    /// there is only a warning. backup_vm is then answered with the result, and the backup_cleanup
    /// request is awaited before the state file is handled and answered.
    /// </summary>
    public void FinishHostBackup(BaseResult operationResult) {
      try {
        DisconnectNbdDevice(new Deadline(TimeSpan.FromMinutes(5)), CancellationToken.None);
      } catch (Exception e) {
        Tracer.Warn("Failed disconnecting NBD device", e, this);
      }

      // A BaseResult other than Success is reported to the plugin as Success = false.
      WriteUdsReply(_udsWriter!, "backup_vm", CancellationToken.None, new BackupVmReplyPayload() { Success = operationResult == BaseResult.Success }, TimeSpan.FromMinutes(1));

      var cleanupRequestPayload = ReadUdsRequestPayload<BackupCleanupRequestPayload>(_udsReader!, "backup_cleanup", CancellationToken.None, TimeSpan.FromMinutes(1));

      // The state file is deleted on failure and saved only when both this side and the host
      // succeeded. Any other combination leaves the existing file untouched.
      if (operationResult == BaseResult.Failed) {
        DeleteHostVmBackupStateFile();
      } else if (operationResult == BaseResult.Success && cleanupRequestPayload.Success) {
        _ = SaveHostVmBackupStateFile();
      }

      WriteUdsReply(_udsWriter!, "backup_cleanup", CancellationToken.None, new BackupCleanupReplyPayload() { BackupSizeInBytes = _totalBytesConsumed }, TimeSpan.FromMinutes(1));

      _udsCmd!.SetSuccessful();
      _vzCmd!.SetSuccessful();

      Cleanup(CancellationToken.None);

      // This is thrown only after replies, command status and Cleanup are complete, so the host is
      // left clean even though the caller sees an error.
      if (operationResult == BaseResult.Success && !cleanupRequestPayload.Success) {
        Tracer.Warn("The backup operation failed on the host. Nevertheless  everything was backed up successfully!", cleanupRequestPayload.Info?.Error, this);
        throw new Lannoto.Providers.Proxmox.Errors.ProxmoxException(Lannoto.Providers.Proxmox.Errors.ProxmoxException.Codes.HostBackupCleanupFailed);
      }
    }

    /// <summary>
    /// This is null until StartHostBackup has handled the backup_vm request.
    /// </summary>
    public string? VirtualMachineConfigContent => _vmBackupRequestPayload?.VmConfig;

    public string VirtualMachineConfigVersion => _hostVersion.ToString();

    /// <summary>
    /// Parses ls output such as "/dev/nbd12": the text after the eight characters of "/dev/nbd" is
    /// "12". Partition nodes like /dev/nbd12p1 fail to parse and are skipped, as are numbers of
    /// 1000 or more.
    /// </summary>
    private IEnumerable<long> GetAllNbdDeviceNumbers(CancellationToken cancellation) {
      var output = Ssh.ExecuteCommand("ls -1 /dev/nbd*", SshCommandProfile.ReasonableSync with { Cancellation = cancellation }).Command.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

      foreach (var line in output) {
        if (line.Length > 8 && long.TryParse(line.Substring(8), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 0 && n < 1000) {
          yield return n;
        }
      }
    }

    /// <summary>
    /// Candidates are tried in random order, which makes two runs on the same host less likely to
    /// try the same device first. A device is taken as free when lsof reports nothing for it and
    /// sysfs has no pid file for it.
    /// </summary>
    private long FindFreeNbdDeviceNumber(CancellationToken cancellation) {
      var nbdCandidates = GetAllNbdDeviceNumbers(cancellation).Shuffle();

      SshCommandProfile profile = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };

      var shell = Ssh.Shell;

      foreach (var n in nbdCandidates) {
        if (!shell.ExecuteBoolcommand(SshSession.QuoteCommand("lsof {0}", GetHostNbdDevice(n)), profile) &&
          !shell.FileExists(string.Format($"/sys/block/nbd{n}/pid"), profile)) {
          Tracer.Debug("Selected NBD device: " + n, this);
          return n;
        }
      }

      throw new InvalidOperationException("All NBD devices are in use, free up a device and try again");
    }

    /// <summary>
    /// The first volume chooses a free device, and later volumes reuse it after disconnecting the
    /// previous export. One five-minute deadline is shared by the disconnect, the qemu-nbd command
    /// and both waits.
    /// </summary>
    private void ConnectNbdDevice(string nbdExportUri, long diskSize, CancellationToken cancellation) {
      var nbdAvailabilityTimeout = TimeSpan.FromMinutes(5);
      Deadline deadline = new(nbdAvailabilityTimeout);

      if (_hostNbdDeviceNumber < 0) {
        _hostNbdDeviceNumber = FindFreeNbdDeviceNumber(cancellation);
      } else {
        DisconnectNbdDevice(deadline, cancellation);
      }

      // The export is attached read-only and raw, and qemu-nbd writes its pid file where
      // TryDisconnectStaleNbds can find it in a later run.
      _ = Ssh.ExecuteCommand(SshSession.QuoteCommand("qemu-nbd --connect={0} --format=raw -r {1} --pid={2}", HostNbdDevice!, nbdExportUri, HostNbdPidPath!), SshCommandProfile.ReasonableSync with { Cancellation = cancellation, CommandTimeout = deadline.RemainingNonNegative });

      MonitorNbdDeviceUsage(expectedInUse: true, deadline, cancellation);
      WaitNbdDiskToLoadCompletely(diskSize, deadline, cancellation);

      // The elapsed time is now minus the start of the deadline. For example, if the deadline ends
      // at start+5min and it is now start+20s, then now − (start+5min) + 5min = 20s.
      Tracer.Verbose("NBD connected in " + StringUtilities.FormatTimeSpanAsHumanReadable(DateTimeOffset.Now - deadline.Value + nbdAvailabilityTimeout), this);
    }

    /// <summary>
    /// Does nothing if no device has been chosen. Otherwise it detaches the device, waits for the
    /// sysfs pid file to disappear, and removes the qemu-nbd pid file.
    /// </summary>
    private void DisconnectNbdDevice(Deadline deadline, CancellationToken cancellation) {
      var nbdDevice = HostNbdDevice;
      var cmd = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };
      if (nbdDevice != null) {
        _ = Ssh.ExecuteCommand(SshSession.QuoteCommand("qemu-nbd -d {0}", nbdDevice), cmd);
        MonitorNbdDeviceUsage(expectedInUse: false, deadline, cancellation);
        _ = Ssh.Shell.Remove(HostNbdPidPath, cmd with { CommandFlags = SshCommandFlags.Critical }, "-f");
      }
    }

    /// <summary>
    /// The plugin's socket path is turned into an nbd+unix URI and listed with nbdinfo as JSON. The
    /// result is cached per socket path because one socket may serve several exports.
    /// </summary>
    private NbdInfoList GetNbdInfo(string nbdPath, SshCommandProfile sshProfile) {
      if (!_nbdInfos.TryGetValue(nbdPath, out var r)) {
        string uri = "nbd+unix:///?socket=" + nbdPath;
        r = NbdInfoList.Deserialize(Ssh.ExecuteCommand(SshSession.QuoteCommand("nbdinfo --list {0} --json", uri), sshProfile).Command.Result);
        Tracer.Verbose("NbdInfo", new Dictionary<string, object?> { { "Uri", uri }, { "Info", r } }, this);
        _nbdInfos.Add(nbdPath, r);
      }

      return r;
    }

    /// <summary>
    /// The device name is mapped to its QM drive name, which must match exactly one backup volume
    /// and exactly one export, or Single throws. The previous state's volume info, if there is any,
    /// is passed on for the incremental comparison.
    /// </summary>
    private VolumeInfo GetPerVolumeDetails(string volumeName, CancellationToken cancellation) {
      if (!_volumeDetails.TryGetValue(volumeName, out var r)) {
        SshCommandProfile sshProfile = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };
        var driveName = VmConfigSetting.GetQmDeviceName(volumeName);
        var volBackupInfo = _vmBackupRequestPayload!.BackupVolumes.Single(kvp => kvp.Key == driveName);

        var nbdInfo = GetNbdInfo(
          volBackupInfo.Value.NbdPath!,
          sshProfile);

        var targetVolInfo = nbdInfo.Exports.Single(export => export.ExportName == driveName);

        PluginVolumeInfo? prevVolInfo = null;
        _oldHostVmBackupState?.Volumes?.TryGetValue(driveName, out prevVolInfo);

        r = new(
          volumeName: volumeName,
          volBackupInfo.Value,
          targetVolInfo,
          prevVolInfo,
          Ssh,
          sshProfile,
          Tracer);

        _volumeDetails[volumeName] = r;
      }

      return r;
    }

    public VolumeInfo GetVolumeInfo(IVmDevice device, CancellationToken cancellation) {
      return GetPerVolumeDetails(device.Name, cancellation);
    }

    /// <summary>
    /// Reattaches the shared NBD device to this volume's export, which means only one backup stream
    /// can be read at a time.
    /// </summary>
    public IReleasableLease<Stream> OpenBackupStream(IVmDevice drive, Func<Stream> prevDriveStreamFactory, CancellationToken cancellation) {
      var info = GetPerVolumeDetails(drive.Name, cancellation);
      ConnectNbdDevice(info.NbdExportUri, info.BackupInfo.Size, cancellation);

      Stream? nbdStream = null;
      Stream? prevDriveStream = null;
      ComboStream? comboStream = null;

      try {
        nbdStream = new NbdStream(HostNbdDevice!, info.ComboExtents, Ssh, cancellation, Tracer);

        // The previous backup's stream is opened only when there was a previous backup and at
        // least one extent is Clean. Otherwise ComboStream receives null for it.
        if (_previousBackupTimestampUtc != null && info.ComboExtents.Any(extent => extent.Category == ComboStates.Clean)) {
          prevDriveStream = prevDriveStreamFactory();
        }

        // After construction the locals are nulled, so ownership passes to the returned lease. On
        // any failure before that, the catch disposes whatever exists, the combo stream first, and
        // then rethrows.
        comboStream = new ComboStream(info.ComboExtents, nbdStream, prevDriveStream!, cancellation, Tracer);
        comboStream.OnDispose += (ComboStream stream) => {
          _totalBytesConsumed += stream.Consumed;
        };

        (prevDriveStream, nbdStream) = (null, null);
      } catch (Exception e) {
        Tracer.Error("OpenBackupStream failed", e, this);
        using (new Lannoto.Common.Tracing.Contexts.ScopedTraceSource(Tracer)) {
          CoreUtil.PerformMandatoryActions(false, () => comboStream?.Dispose(),
                () => prevDriveStream?.Dispose(),
                () => nbdStream?.Dispose());
        }
        throw;
      }

      return ReleaseableLease.CreateForDisposable(comboStream);
    }

    /// <summary>
    /// Returns ex unchanged unless the vzdump monitor task has faulted, in which case the monitor's
    /// exception and ex are returned together, monitor first.
    /// </summary>
    public Exception TransformError(Exception ex) {
      // A bit hackish, but works well. Most often, when the plugin fails (e.g., by running out of disk space), the resulting error is a pipe breakage, which is quite cryptic. We're augmenting it with important info what's actually happening on the host by unrolling vzdump Task's final outcome.

      return _vzMonitor is { IsFaulted: true } ? new AggregateException(_vzMonitor.Exception!, ex) : ex;
    }

    /// <summary>
    /// Polls the sysfs pid file every 300 ms until its presence matches expectedInUse or the
    /// deadline expires. Timeouts, cancellation and SSH errors do not throw; they end in a warning
    /// or simply stop the loop, so callers carry on regardless. The summary is traced only if at
    /// least one retry happened.
    /// </summary>
    private void MonitorNbdDeviceUsage(bool expectedInUse, Deadline deadline, CancellationToken cancellation) {
      int retriesCount = 0;
      bool actualInUse = false;

      try {
        TimeSpan waitPeriod = TimeSpan.FromMilliseconds(300);
        var pidSysBlockFile = FormattableString.Invariant($"/sys/block/nbd{_hostNbdDeviceNumber}/pid");
        bool waiting;

        do {
          cancellation.ThrowIfCancellationRequested();
          actualInUse = Ssh.Shell.FileExists(pidSysBlockFile, SshCommandProfile.ReasonableSync with { Cancellation = cancellation });

          waiting = expectedInUse != actualInUse;

          if (waiting) {
            if (retriesCount == 0) {
              Tracer.Debug($"Waiting for NBD {_hostNbdDeviceNumber} to {(expectedInUse ? "connect" : "disconnect")}", this);
            }

            Thread.Sleep(waitPeriod);
            retriesCount++;
          }
        } while (waiting && !deadline.Expired);
      } catch (Exception e) {
        Tracer.Warn("Failed monitoring NBD device usage", e, this);
      } finally {
        if (retriesCount > 0) {
          Tracer.Debug("NBD usage wait summary", new Dictionary<string, object?> { { "ExpectedDeviceUsage", expectedInUse }, { "ActualDeviceUsage", actualInUse }, { "NDB", _hostNbdDeviceNumber }, { "Retries", retriesCount }, { "Wait Remaining", StringUtilities.FormatTimeSpanAsHumanReadable(deadline.RemainingNonNegative) } }, this);
        }
      }
    }

    /// <summary>
    /// Works the same way as MonitorNbdDeviceUsage, but compares the device size with the expected
    /// disk size. For example, a 10 GiB disk waits until blockdev reports 10737418240.
    /// </summary>
    private void WaitNbdDiskToLoadCompletely(long diskSize, Deadline deadline, CancellationToken cancellation) {
      int retriesCount = 0;
      long actualSizeBytes = 0;

      try {
        TimeSpan waitPeriod = TimeSpan.FromMilliseconds(300);
        string cmd = "blockdev --getsize64 " + SshSession.PathTransformation.Transform(HostNbdDevice);
        SshCommandProfile profile = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };
        bool waiting;

        do {
          cancellation.ThrowIfCancellationRequested();

          // Output that cannot be parsed throws here and is caught below as a warning, which ends
          // the wait early.
          actualSizeBytes = long.Parse(Ssh.ExecuteCommand(cmd, profile).Command.Result);

          waiting = actualSizeBytes != diskSize;

          if (waiting) {
            if (retriesCount == 0) {
              Tracer.Debug($"Waiting for NBD {HostNbdDevice} to load completely", this);
            }

            Thread.Sleep(waitPeriod);
            retriesCount++;
          }
        } while (waiting && !deadline.Expired);
      } catch (Exception e) {
        Tracer.Warn("Failed waiting for NBD to load disk", e, this);
      } finally {
        if (retriesCount > 0) {
          Tracer.Debug("NBD disk loading wait summary", new Dictionary<string, object?> { { "Expected disk size", diskSize }, { "Actual NBD size", actualSizeBytes }, { "NDB", HostNbdDevice }, { "Retries", retriesCount }, { "Wait Remaining", StringUtilities.FormatTimeSpanAsHumanReadable(deadline.RemainingNonNegative) } }, this);
        }
      }
    }
  }
}
