/*
 * Boots a Proxmox VM straight from a backup without restoring it first. Each backed-up disk is
 * opened as a read stream with a local diff file on top, and the disks are served from an iSCSI
 * target running in this process. The Proxmox host logs into that target over SSH, adds it as
 * iSCSI storage, and creates a VM whose disks are that storage's LUNs. The disks and LUN listing
 * are matched by position, so the ascending source-file Id order must hold from loading through
 * LUN assignment. Release tears these pieces down in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Disk;
using Lannoto.Base.Streams;
using Lannoto.Common.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Lannoto.Store.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

using DiskAccessLibrary;

using ISCSI.Server;

using Renci.SshNet;

// ReSharper disable CommentTypo

namespace Lannoto.Providers.Proxmox.Opera;

public class ProxmoxInstantBootOpera : ProxmoxBaseRestoreOpera, IProxmoxBootFromBackupOpera, IDisposable, IRenderableAsProperties
{
   /// <summary>
   /// Prefix for the Proxmox storage entry; the VM id is appended so each instant-boot VM gets its
   /// own storage name.
   /// </summary>
   private const string InstantBootStorageName = "hse-vmb-instantboot";

   private readonly InstantBootParameters _instantBootParameters;

   private readonly IStoreRestoreSession _storeRestoreSession;

   private readonly SourceFile[] _backupfiles;

   private readonly EncryptionKey                _encryptionKey;
   private readonly IDisposableTemporaryFolderProvider _tempFolder;
   private readonly IProviderFactory             _providerFactory;

   private readonly string _iqn;
   private readonly string _ip;
   /// <summary>
   /// Portal address in "ip:port" form, used for discovery, login, logout and the pvesm storage
   /// entry.
   /// </summary>
   private readonly string _serverIpPort;

   private readonly string _iscsiStorageName;

   /// <summary>
   /// Held by ShutdownVm so overlapping shutdown requests run one after another.
   /// </summary>
   private readonly object            _locker      = new();
   /// <summary>
   /// One entry per restored disk, in the order the disks were loaded; this is also the LUN order
   /// of the iSCSI target.
   /// </summary>
   private readonly List<Connection>  _connections = new();
   private          ISCSIServer       _iscsiServer;
   /// <summary>
   /// Shared limit of 30 seconds for every polling loop (iSCSI login, storage activation, VM
   /// state).
   /// </summary>
   private readonly TimeSpan          WaitingTimeout = TimeSpan.FromMilliseconds(30000);

   public ProxmoxInstantBootOpera(ConnectionInfo sshConnectionInfo, InstantBootParameters parameters,
                                  IStoreRestoreSession storeRestoreSession, IProxmoxControllerOptions proxmoxOptions,
                                  IProviderFactory providerFactory,
                                  Lannoto.Common.Tracing.Sources.ITraceSource tracer = null) : base(ProxmoxOpera.OperaTypes.Restore, sshConnectionInfo,
                                                                                                   parameters.DisableNicCard,
                                                                                                   $"{parameters.NewRestoreVmName}-Instant-Boot",
                                                                                                   proxmoxOptions, tracer)
   {
      _instantBootParameters = parameters;
      _storeRestoreSession   = storeRestoreSession;
      _providerFactory       = providerFactory;

      Tracer.Debug("Creating temporary folder");
      _tempFolder = _providerFactory.GetIDisposableTempFolderProvider(null, "PROXMOX_BOOT");
      Tracer.Debug("Temporary folder created at " + _tempFolder.FolderPath);
      // With no decryption key, _encryptionKey stays null and the backup is read without
      // decryption.
      if (!string.IsNullOrEmpty(parameters.DecryptionKey))
      {
         _encryptionKey = EncryptionKey.Create(EncryptionAlgorithm.Aes256, parameters.DecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
      }

      // The VM configuration comes from the backup itself, so the key must be ready before this
      // call.
      _vmConfig = OperaHelper.GetVmConfiguration(_storeRestoreSession, _encryptionKey);
      DetermineVmId();

      // Sorting by Id fixes the order that disk loading, the iSCSI target's disk list and LUN
      // assignment all rely on.
      _backupfiles = _storeRestoreSession.GetBackupVersionMappingFile().GetSourceFiles().OrderBy(x => x.Id).ToArray();
      _includedDisks = _backupfiles.Select(x => x.Filename).ToArray();

      // get local host ip
      _ip = Ssh.ExecuteCommand("echo $SSH_CLIENT | awk '{print $1}'",
                               SshCommandProfile.ReasonableSync).Command.Result.Trim();
      // The first field of SSH_CLIENT is the address the Proxmox host sees this machine connecting
      // from, so it is used as the portal the host connects back to.
      _serverIpPort = _ip + ":" + _instantBootParameters.ISCSIPort;
      // A fresh GUID suffix gives every instance a distinct target name, so a stale node record on
      // the host cannot match it.
      _iqn          = _instantBootParameters.ISCSIiqn + ":" + Guid.NewGuid();
      _iscsiStorageName  = InstantBootStorageName + _vmId;
   }

   #region NOT_SUPPORTED

   /// <inheritdoc />
   public void AttachRestoredStream(int key, Stream stream)
   {
      throw new NotSupportedException();
   }

   /// <inheritdoc />
   public void CleanupRestoreStreamsForRetry()
   {
      throw new NotSupportedException();
   }

   /// <inheritdoc />
   public bool IsRetryable()
   {
      throw new NotSupportedException();
   }

   /// <inheritdoc />
   public Stream StartMerge(int key)
   {
      throw new NotSupportedException();
   }

   #endregion


   /// <inheritdoc />
   public bool ShutdownVm()
   {
      // Returns true only when the VM reaches "stopped"; if it doesn't within WaitingTimeout,
      // WaitUntilPoweredOff throws instead.
      lock (_locker)
      {
         Ssh.ExecuteCommand($"qm stop {_vmId} --overrule-shutdown true --skiplock true", SshCommandProfile.ReasonableSync);
         WaitUntilPoweredOff();
         return true;
      }
   }

   /// <inheritdoc />
   public void Start()
   {
      // Set only after StartVm returns. On any earlier exception it stays false, and the finally
      // block calls base.Dispose before the exception propagates.
      bool crashed = false;
      try
      {
         if (_backupfiles is null)
         {
            Tracer.Debug("Backup file list is null");
            throw new InvalidOperationException();
         }

         // Must run first because StartIscsiService builds the target from the images created
         // here.
         LoadingDiskImageFromBackupLocation();

         StartIscsiService();

         AddIscsiTarget();

         AddIscsiStorage();

         CreateEmptyVm();

         CopyVmSettings();

         SetLunsToVm();

         SetVmBootOrder();

         StartVm();

         crashed = true;
      }
      catch (Exception e)
      {
         Tracer.Error($"Failed to Start Instant boot Proxmox VM", e);
         throw;
      }
      finally
      {
         if (!crashed)
         {
            base.Dispose();
         }
      }

   }

   private void StartIscsiService()
   {
      // Each connection's OnePassImage is cast to DiskAccessLibrary's Disk, so the target exposes
      // one LUN per connection in _connections order.
      List<Disk> disks = _connections.Select(conn => conn.OnePassImage).Cast<Disk>().ToList();

      Tracer.Debug("Starting Iscsi service with IQN: " + _iqn);

      _iscsiServer = new ISCSIServer();
      _iscsiServer.AddTarget(new ISCSITarget(_iqn, disks));

      try
      {
         // Listens on the configured port on this machine; the Proxmox host reaches it through
         // _serverIpPort.
         _iscsiServer.Start(_instantBootParameters.ISCSIPort);
      }
      catch (Exception ex)
      {
         Tracer.Error("Error while starting Iscsi server", ex);
         throw;
      }
   }

   private void LoadingDiskImageFromBackupLocation()
   {
      foreach (string deviceFile in _includedDisks)
      {
         // Single throws if no source file, or more than one, has this filename.
         SourceFile sourceFile = _backupfiles.Where(f => f.Filename == deviceFile).Single();

         Tracer.Debug("Opening disk");

         Connection conn = new() { DeviceName = deviceFile, DeviceId = sourceFile.Id };

         Tracer.Debug($"Adding connection with key {0}", conn.DeviceName);
         _connections.Add(conn);

         Tracer.Debug("Opening virtual disk from backup");
         // The read chain for each disk is backup stream, then differencing stream, then image.
         // Each layer wraps the one before it.
         conn.OnePassStream = new OnePassStream(_storeRestoreSession, sourceFile, _encryptionKey);


         Tracer.Debug("Creating diff file");
         // Each device gets its own "<device>.diff" file inside the temporary folder, which
         // Release disposes last.
         string diffFile = Paths.CombineMultiple(_tempFolder.FolderPath, deviceFile + ".diff");
         Tracer.Debug("Diff file path: {0}", diffFile);
         try
         {
            conn.DifferencingStream = new DifferencingStream(conn.OnePassStream, diffFile, false, 0x200000);
         }
         catch (Exception e)
         {
            Tracer.Error("Error while opening virtual disk from backup", e);
            throw;
         }

         Tracer.Debug("Creating one pass image");
         conn.OnePassImage = new OnePassImage(conn.DeviceName, conn.DifferencingStream);

         Tracer.Debug("Virtual disk opened from backup");

         _restoredDeviceNames.Add(deviceFile);
      }
   }

   private void CreateEmptyVm()
   {
      // The VM name is passed as an argument to QuoteCommand; the id and storage name are put into
      // the command text directly.
      Ssh.ExecuteCommand(SshSession.QuoteCommand($"qm create {_vmId} --name {{0}} --storage {_iscsiStorageName}", [_vmName]),
                         SshCommandProfile.ReasonableSync);
   }

   private void StartVm()
   {
      Ssh.ExecuteCommand($"qm start {_vmId}", SshCommandProfile.ReasonableSync);
   }


   private void StopAndDestroyVm()
   {
      (string command, string expectedState, string extraParameter) [] actions =
      [
         ("stop",    "stopped",  "--overrule-shutdown true --skiplock true"),
         ("unlock",  null,       null),
         ("destroy", null,       "--skiplock true")
      ];
      foreach ((string action, string expectedState, string extraParameter) in actions)
      {
         try
         {
            // A null extra parameter becomes an empty string, leaving a harmless trailing space in
            // the qm command.
            string extraParamStr = extraParameter ?? string.Empty;
            Ssh.ExecuteCommand($"qm {action} {_vmId} {extraParamStr}", SshCommandProfile.ReasonableSync);
            if (expectedState is not null)
            {
               WaitUntilState(expectedState);
            }
         }
         catch
         {
            // Do nothing
         }
      }
   }

   private void SetLunsToVm()
   {
      // Skips the header row of pvesm list and keeps the first column, the volume id of each LUN
      // on the iSCSI storage.
      string [] listDevicesOutput = Ssh.ExecuteCommand("pvesm list " + _iscsiStorageName + " | awk 'NR>1 {print $1}'",
                                                       SshCommandProfile.ReasonableSync).Command.Result
                                                         .Split(["\n"], StringSplitOptions.RemoveEmptyEntries);
      // Pairs LUN volumes with devices by position. This relies on the listing following the order
      // the disks were added to the target, and it needs at least as many lines as restored
      // devices.
      for (int i = 0; i < _restoredDeviceNames.Count; i++)
      {
         // Clones the backed-up setting so the shared _vmConfig stays unchanged when File is
         // pointed at the LUN.
         VmConfigSetting sett = _vmConfig.Settings.Single(setting => setting.Name == _restoredDeviceNames[i]).Clone();
         sett.File =  listDevicesOutput[i];

         HandleEfidisk0(sett);

         Ssh.ExecuteCommand(SshSession.QuoteCommand($"qm set {_vmId} --{sett.Name} {{0}} 1> /dev/null", sett.RawAttributes), SshCommandProfile.ReasonableSync);
      }
   }

   private void AddIscsiTarget()
   {
      bool loginsucc = false;
      Tracer.Debug("Add Iscsi Target on Proxmox");
      // Discovery creates the node record on the host that the login command below refers to.
      Ssh.ExecuteCommand($"iscsiadm -m discovery -t sendtargets -p {_serverIpPort}", SshCommandProfile.ReasonableSync);
      DateTime informationTime = DateTime.UtcNow;
      var      delay           = TimeSpan.FromSeconds(30);
      var      deadline        = new Deadline(WaitingTimeout);
      // Retries login once a second until the output reports success for this exact target and
      // portal; times out after WaitingTimeout.
      while (!loginsucc)
      {
         string result = Ssh
                         .ExecuteCommand($"iscsiadm -m node --targetname {_iqn} --portal {_serverIpPort} --login",
                                         SshCommandProfile.ReasonableSync).Command.Result.Trim();
         loginsucc = result.Contains("Login") &&
                     result.Contains($"target: {_iqn}, portal: {_ip},{_instantBootParameters.ISCSIPort}") &&
                     result.Contains("successful");
         DateTime currentTime = DateTime.UtcNow;
         if (currentTime - informationTime >= delay)
         {
            informationTime = currentTime;
         }
         if (!loginsucc)
         {
            deadline.SleepAtMost(TimeSpan.FromSeconds(1));
            if (deadline.Expired)
            {
               throw new TimeoutException("Iscsi target login failed");
            }
         }
      }
   }

   private void AddIscsiStorage()
   {
      Ssh.ExecuteCommand(SshSession.QuoteCommand(
      "pvesm add iscsi {0} --portal " + _serverIpPort + " --target " + _iqn, [_iscsiStorageName]),
                         SshCommandProfile.ReasonableSync);
      // Waits until pvesm reports the new storage active, so qm create and pvesm list can see its
      // LUNs.
      WaitUntilIsciStorageIsActive();
   }

   private void WaitUntilIsciStorageIsActive()
   {
      var deadline = new Deadline(WaitingTimeout);

      while (!deadline.Expired && GetIscsiStatus() != "active")
      {
         deadline.SleepAtMost(TimeSpan.FromSeconds(1));
         if (deadline.Expired)
         {
            throw new TimeoutException("Iscsi status failed to be active");
         }
      }
   }

   private string GetIscsiStatus()
   {
      // Keeps only the pvesm status row whose first column equals this storage name and prints its
      // third column, the status. It returns an empty string if the row is missing.
      string filterFunc = "| awk '$1==\"" + _iscsiStorageName + "\"{print $3}'";
      string command    = "pvesm status " + filterFunc;

      return Ssh.ExecuteCommand(command, SshCommandProfile.ReasonableSync).Command.Result.Trim();
   }

   private void RemoveIscsiTarget()
   {
      Ssh.ExecuteCommand("iscsiadm -m node --targetname " + _iqn + " --portal " + _serverIpPort + " --logout",
                         SshCommandProfile.ReasonableSync with {CommandFlags = SshCommandFlags.RelaxErrorChecking});
   }

   private void RemoveIscsiStorage()
   {
      Ssh.ExecuteCommand(SshSession.QuoteCommand("pvesm remove {0}", [_iscsiStorageName]),
                         SshCommandProfile.ReasonableSync with {CommandFlags = SshCommandFlags.RelaxErrorChecking});

      // Sleep 2 seconds to make sure Iscsi Storage is removed
      Thread.Sleep(TimeSpan.FromSeconds(2));
   }


   private string GetVmState()
   {
      string filterFunc = "| awk '{print $2}'";
      // qm status prints lines like "status: running"; the second field gives "running".
      string command    = $"qm status {_vmId} " + filterFunc;
      return Ssh.ExecuteCommand(command, SshCommandProfile.ReasonableSync).Command.Result.Trim();
   }

   public void WaitUntilPoweredOff()
   {
      WaitUntilState("stopped");
   }

   private void WaitUntilState(string state)
   {
      var deadline = new Deadline(WaitingTimeout);

      // Checks the state once before any sleep, so a VM already in the state returns immediately.
      // It throws TimeoutException once 30 seconds pass.
      while (GetVmState() != state)
      {
         deadline.SleepAtMost(TimeSpan.FromSeconds(1));
         if (deadline.Expired)
         {
            throw new TimeoutException($"Failed waiting to change VM state to: '{state}'");
         }
      }
   }

   public override void Release()
   {
      // Passed in teardown order: the VM is removed before its storage, the storage before the
      // iSCSI logout, the logout before the server stops, and the streams before the temporary
      // folder holding their diff files.
      CoreUtil.PerformMandatoryActions(StopAndDestroyVm, RemoveIscsiStorage, RemoveIscsiTarget,
                                       () => _iscsiServer.Stop(), () => _connections.ForEach(c => c.Dispose()),
                                       () => _tempFolder.Dispose());
      base.Release();
   }

   public override void RenderTo(IDictionary<string, object> props)
   {
      base.RenderTo(props);
      // Adds the instant-boot details on top of the properties rendered by the base class.
      props["IscsiStorageName"]  = _iscsiStorageName;
      props["OldRestoreVmName"]  = _instantBootParameters.OldRestoreVmName;
      props["IQN"]               = _iqn;
      props["IscsiServerIpPort"] = _serverIpPort;
      props["TempFolder"]        = _tempFolder;
   }
}


/// <summary>
/// Holds one restored disk's stream chain and its device name and source-file Id.
/// </summary>
internal class Connection : IDisposable
{
   public Stream OnePassStream;
   public DifferencingStream DifferencingStream;
   public OnePassImage OnePassImage;
   public string       DeviceName;
   public long DeviceId;

   #region Dispose

   public void Dispose()
   {
      // Disposes the differencing layer before the backup stream it wraps; OnePassImage has no
      // separate disposal here.
      if (DifferencingStream != null)
      {
         DifferencingStream.Dispose();
      }

      if (OnePassStream != null)
      {
         OnePassStream.Dispose();
      }
   }

   #endregion Dispose
}
