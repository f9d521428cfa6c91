/*
 * Restores a Proxmox VM over SSH by streaming each disk image through `dd` into a file on the host
 * and then importing it with `qm set ... import-from`. A full restore calls PrepareRestore, which
 * checks storage and disks, picks a VM id, resets a host temp directory and creates an empty VM.
 * Each disk then goes through RestoreDevice (pushes a whole stream) or CreateRestoreStream
 * (returns a lease whose release finishes the import). FinishRestore comes last and copies
 * settings and boot order. PrepareDiskRestore instead only leaves the uploaded files in a
 * directory, and VolumeExtents reads `nbdinfo` block maps or falls back to one whole-volume
 * extent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera.Data;
using Lannoto.Providers.Ssh;
using Renci.SshNet;
using Shell = Lannoto.Providers.Ssh.Shell;

namespace Lannoto.Providers.Proxmox.Opera
{
	/// <summary>
	/// Each public entry point wraps a Core method or a step sequence in the same catch, which
	/// passes the exception to MapAndThrow and rethrows the original with `throw;` if the mapping
	/// returns.
	/// </summary>
	public class ProxmoxRestoreOpera : ProxmoxBaseRestoreOpera, Contracts.IRestoreOpera
	{
		public const string AppSubDir = "vellarel/vmb";
		public readonly string HostTmpBaseDir;
		/// <summary>
		/// Stays null until PrepareRestore or PrepareDiskRestore runs; GetTempDirectoryInfo relies
		/// on that to pick a fallback directory.
		/// </summary>
		protected string _hostAppDir;
		private readonly string _node;
		protected readonly string _storage;
		private readonly Action<string> _onDiskRestoreFailure;
		/// <summary>
		/// Set only by PrepareDiskRestore; it makes both device handlers stop after the upload, so
		/// no VM config is changed.
		/// </summary>
		private bool _isDiskRestore;
		/// <summary>
		/// Cache behind StorageResource, filled on first successful lookup only.
		/// </summary>
		private ClusterResource _storageResource;

		public ProxmoxRestoreOpera(ConnectionInfo sshConnectionInfo, string node, string vmName, Stream vmConfigStream, IEnumerable<string> includedDisks, string storage, bool disableNic, Lannoto.Contracts.Interfaces.OptionSupport.IProxmoxControllerOptions proxmoxOptions, Action<string> OnDiskRestoreFailure, ITraceSource tracer = null)
			: this(sshConnectionInfo, node, vmName, includedDisks, storage, disableNic, proxmoxOptions, OnDiskRestoreFailure, tracer)
		{
			// The raw config text is kept only for the trace below; the parsed settings drive disk
			// checks and imports.
			_vmConfig = OperaHelper.GetVmConfiguration(vmConfigStream, out string vmConfigStreamContent);

			Tracer.Banner("Restore PVE", this);
			Tracer.Info("Opera", new Dictionary<string, object>
				{
					["Parameters"] = this,
					["VmConfig"] = Environment.NewLine + vmConfigStreamContent
				}, this);
		}

		/// <summary>
		/// Leaves _vmConfig unset; the public overload fills it from the config stream.
		/// </summary>
		protected ProxmoxRestoreOpera(ConnectionInfo sshConnectionInfo, string node, string vmName, IEnumerable<string> includedDisks, string storage, bool disableNic, Lannoto.Contracts.Interfaces.OptionSupport.IProxmoxControllerOptions proxmoxOptions, Action<string> OnDiskRestoreFailure, ITraceSource tracer)
			: base(
				  ProxmoxOpera.OperaTypes.Restore,
				  sshConnectionInfo,
				  disableNic,
				  vmName,
				  proxmoxOptions,
				  tracer)
		{
			_node = node;
			// ToArray takes a snapshot, so later changes to the caller's sequence have no effect,
			// and a null sequence fails here rather than during restore.
			_includedDisks = (includedDisks ?? throw new ArgumentNullException(nameof(includedDisks))).ToArray();
			_storage = storage;
			HostTmpBaseDir = ProxmoxOptions.DefaultHostTmpBaseDir;
			_onDiskRestoreFailure = OnDiskRestoreFailure;
		}

		public override void RenderTo(IDictionary<string, object> props)
		{
			base.RenderTo(props);
			props["Node"] = _node;
			props["Storage"] = _storage;
			props["HostTmpBaseDir"] = HostTmpBaseDir;
		}

		public long VmId => _vmId;

		/// <summary>
		/// Order matters: the storage lookup and disk check fail before anything is created on the
		/// host, and DetermineVmId must run before PrepareHostTmpAppDir because the directory name
		/// is the VM id.
		/// </summary>
		public void PrepareRestore(out bool nicWarning)
		{
			try
			{
				nicWarning = false;
				// Reading the property forces the storage lookup, so a missing storage fails here
				// instead of at the first import.
				_ = StorageResource;
				CheckIncludedDisks();
				DetermineVmId();
				PrepareHostTmpAppDir();
				CreateEmptyVm();
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public void PrepareDiskRestore(string diskRestoreDirectory, out bool nicWarning)
		{
			try
			{
				nicWarning = false;
				// No VM is created in this mode, so the id stays zero for
				// GetRestoredVirtualMachineId.
				_vmId = 0;
				_isDiskRestore = true;

				CheckIncludedDisks();
				PrepareDiskRestoreHostAppDir(diskRestoreDirectory);
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		private void PrepareDiskRestoreHostAppDir(string diskRestoreDirectory)
		{
			// Uses the VM name, since no id is assigned here, and the existing directory content
			// is not removed first.
			_hostAppDir = PveUtil.CombineHostPaths(diskRestoreDirectory, AppSubDir, _vmName);
			Ssh.Shell.MkDir(_hostAppDir, SshCommandProfile.ReasonableSync, true);
		}

		private void PrepareHostTmpAppDir()
		{
			_hostAppDir = PveUtil.CombineHostPaths(HostTmpBaseDir, AppSubDir, _vmId.ToString(CultureInfo.InvariantCulture));

			var shell = Ssh.Shell;
			// Clears leftovers from an earlier run with the same VM id before recreating the
			// directory.
			shell.RemoveEverythingRecursively(_hostAppDir, SshCommandProfile.ReasonableSync);
			shell.MkDir(_hostAppDir, SshCommandProfile.ReasonableSync, true);

			// Cleanup is queued on _releaser so the temp directory is removed later;
			// OnError_DoNotWarn keeps a failed removal quiet.
			_releaser.Add(() =>
			{
				var shell = Ssh.Shell;
				shell.RemoveEverythingRecursively(_hostAppDir, SshCommandProfile.ReasonableSync with
				{
					CommandFlags = SshCommandFlags.OnError_DoNotWarn
				});
			});
		}

		private ClusterResource StorageResource
		{
			get
			{
				if (_storageResource is null)
				{
					try
					{
						// Single needs exactly one storage entry matching both storage name and
						// node; none, several, or a failed query all become an
						// InvalidOperationException, and nothing is cached, so the next read
						// queries again.
						_storageResource = GetPveResources(SshCommandProfile.ReasonableSync)
							.Single(resource => resource.Type == ClusterResource.TypeEnum.Storage && resource.Storage == _storage && resource.Node == _node);
					}
					catch (Exception e)
					{
						throw new InvalidOperationException($"Failed to verify storage '{_storage}'", e);
					}
				}

				return _storageResource;
			}
		}

		protected virtual void CheckIncludedDisks()
		{
			// Lazy query, evaluated by Any and again when traced; each included name must equal a
			// parsed setting name exactly.
			var undefinedDisks = _includedDisks.Where(disk => !_vmConfig.Settings.Any(device => device.Name == disk));

			if (undefinedDisks.Any())
			{
				Tracer.Error("Some disks are not configured", undefinedDisks, this);
				throw new InvalidOperationException("Missing disk configuration");
			}
		}

		private void CreateEmptyVm()
		{
			Tracer.Debug($"Creating VM {_vmId}", this);
			Ssh.ExecuteCommand(
				SshSession.QuoteCommand($"qm create {_vmId} --storage {{0}}", _storage),
				SshCommandProfile.ReasonableSync);

			// Naming uses OnError_DoNotWarn, so a failed rename does not add a warning to an
			// otherwise created VM.
			if (_vmName is not null)
			{
				Ssh.ExecuteCommand(
					SshSession.QuoteCommand($"qm set {_vmId} --name {{0}}", _vmName),
					SshCommandProfile.ReasonableSync with
					{
						CommandFlags = SshCommandFlags.OnError_DoNotWarn,
					});
			}
		}

		/// <summary>
		/// Hands the caller a stream into `dd`'s stdin; what happens next depends on the success
		/// flag the lease is released with.
		/// </summary>
		private Store.Contracts.Interfaces.IConditionalLease<Stream> CreateRestoreStreamCore(
			string deviceName,
			long deviceCapacity,
			IProgress<Common.Utils.Progressing.ActivityProgress<ProxmoxActivity>> progress,
			CancellationToken cancellation)
		{
			if (!_includedDisks.Contains(deviceName))
			{
				throw new InvalidOperationException($"Device '{deviceName}' is not included");
			}

			VmConfigSetting sourceSetting = _vmConfig.Settings.Single(setting => setting.Name == deviceName);

			var options = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };
			Tracer.Debug("Restoring device", sourceSetting, this);

			var hostDevicePath = PveUtil.CombineHostPaths(_hostAppDir, deviceName);

			// `dd` writes its stdin in 16K blocks to a file under _hostAppDir named after the
			// device.
			var transferCmd = Ssh.StartInteractiveCommand(
				SshSession.QuoteCommand("dd bs=16K of={0}", hostDevicePath),
				SshCommandProfile.ReasonableInteractive with
				{
					Cancellation = cancellation,
				});

			// `dd` stderr lines are both traced and attached to the command's output text.
			var lineBroadcaster = new LineBroadcaster();
			// subscribers
			lineBroadcaster.Subscribe((line, _) => Tracer.Verbose("Transfer: " + line, this));
			lineBroadcaster.Subscribe((line, _) => transferCmd.AddFreeText(line));

			var broadcastTask = lineBroadcaster.CreateBroadcastLinesTask(transferCmd.ExtendedOutputStream, cancellation);
			var act = new ProxmoxActivity(ProxmoxActivity.Operations.Restore, deviceName);

			// Progress is reported against deviceCapacity, not the actual byte count written.
			return ConditionalLease.Create<Stream>(new ProgressOutputStream<ProxmoxActivity>(transferCmd.InputStream, progress, act, deviceCapacity), (stream, successful) =>
			{
				// On failure the callback reports the device and the command is disposed without
				// SetSuccessful, so the device is never counted as restored.
				if (!successful)
				{
					Tracer.Warn("Failed to restore " + deviceName, this);
					_onDiskRestoreFailure?.Invoke(deviceName);

					stream.Dispose();
					transferCmd.Dispose();
					return;
				}

				// Disposing the input first ends `dd`'s input, letting it exit so the stderr
				// broadcast task can finish before the command is marked successful.
				stream.Dispose();
				broadcastTask.GetAwaiter().GetResult();
				transferCmd.SetSuccessful();
				transferCmd.Release();

				if (_isDiskRestore)
				{
					_restoredDeviceNames.Add(sourceSetting.Name);
					return;
				}

				// Works on a clone so _vmConfig keeps the source values; `storage:0` with
				// `import-from` asks Proxmox to allocate a new volume on _storage filled from the
				// uploaded file.
				var setting = sourceSetting.Clone();
				setting.File = PveUtil.CreateVolumeId(_storage, "0");
				setting.SetAttribute("import-from", hostDevicePath);
				HandleEfidisk0(setting);

				// The import copies the whole disk into storage, hence the 12-hour timeout instead
				// of the profile default.
				var longTransferOptions = options with { CommandTimeout = TimeSpan.FromHours(12) };
				Ssh.ExecuteCommand(
					SshSession.QuoteCommand(
						$"qm set {_vmId} --{setting.Name} {{0}} 1> /dev/null",
						setting.RawAttributes), longTransferOptions);

				_restoredDeviceNames.Add(sourceSetting.Name);

				// Deleting the uploaded file is best effort; a failure only warns and does not
				// undo the import.
				try
				{
					Ssh.Shell.Remove(hostDevicePath, options);
				}
				catch
				{
					Tracer.Warn("Failed to delete temp file: " + hostDevicePath, this);
				}
			});
		}

		public Store.Contracts.Interfaces.IConditionalLease<Stream> CreateRestoreStream(
			string deviceName,
			long deviceCapacity,
			IProgress<Common.Utils.Progressing.ActivityProgress<ProxmoxActivity>> progress,
			CancellationToken cancellation)
		{
			try
			{
				return CreateRestoreStreamCore(deviceName, deviceCapacity, progress, cancellation);
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		/// <summary>
		/// Synchronous counterpart of CreateRestoreStreamCore: uploads the whole stream, then
		/// imports it in the same call.
		/// </summary>
		protected virtual void RestoreDeviceCore(string deviceName, Stream rawSourceStream, IProgress<Common.Utils.Progressing.ActivityProgress<ProxmoxActivity>> progress, CancellationToken cancellation)
		{
			VmConfigSetting sourceSetting = _vmConfig.Settings.Single(setting => setting.Name == deviceName);

			if (!_includedDisks.Contains(deviceName))
			{
				throw new InvalidOperationException($"Device '{deviceName}' is not included");
			}

			Tracer.Debug("Restoring device", sourceSetting, this);
			// In disk restore mode the file is named after the setting's volume name, so the files
			// left in the directory carry volume names.
			var hostDevicePath = PveUtil.CombineHostPaths(_hostAppDir, _isDiskRestore ? sourceSetting.VolumeName : deviceName);

			SshCommandProfile options = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };
			using (var interactiveCmd = Ssh.StartInteractiveCommand(SshSession.QuoteCommand("dd bs=16K of={0}", hostDevicePath), options))
			{
				Tracer.Trace("Uploading to: " + hostDevicePath, this);
				var lineBroadcaster = new LineBroadcaster();
				lineBroadcaster.Subscribe((line, _) => Tracer.Verbose("Transfer: " + line, this));
				lineBroadcaster.Subscribe((line, _) => interactiveCmd.AddFreeText(line)); // no await
				Task broadcastTask = lineBroadcaster.CreateBroadcastLinesTask(interactiveCmd.ExtendedOutputStream, cancellation);

				using (ControlledStream dd_process_stdin = interactiveCmd.InputStream)
				{
					var activity = new ProxmoxActivity(ProxmoxActivity.Operations.Restore, deviceName);

					// Copies exactly rawSourceStream.Length bytes; a short copy throws, and
					// leaving the using blocks disposes the command without marking it successful.
					long transferedSize = CoreUtil.CopyStreamFast(rawSourceStream, dd_process_stdin, rawSourceStream.Length, activity, progress, cancellation);

					Tracer.Debug(FormattableString.Invariant($"Uploaded {transferedSize} B ({transferedSize.FormatBytesAsHumanReadable()})"), this);

					if (transferedSize != rawSourceStream.Length)
					{
						Tracer.Error("Uploaded size is not correct", new Dictionary<string, object>
						{
							["Source size"] = rawSourceStream.Length,
							["Copied size"] = transferedSize,
						});

						throw new InvalidOperationException("Uploaded size is not correct");
					}

					// Closing stdin explicitly sends end of input so `dd` exits before the
					// broadcast task is awaited.
					dd_process_stdin.Close();
				}

				broadcastTask.GetAwaiter().GetResult();
				interactiveCmd.SetSuccessful();
				interactiveCmd.Release();
			}

			if (_isDiskRestore)
			{
				_restoredDeviceNames.Add(sourceSetting.Name);
				return;
			}

			// switch to using the path on _storage and restore on same device
			var setting = sourceSetting.Clone();
			setting.File = PveUtil.CreateVolumeId(_storage, "0");
			setting.SetAttribute("import-from", hostDevicePath);

			HandleEfidisk0(setting);

			// OnError_DoNotWarn plus the outcome check means a failed import does not throw: the
			// device is reported to the callback, left out of _restoredDeviceNames, and its temp
			// file is still removed.
			var longTransferOptions = options with
			{
				CommandFlags = SshCommandFlags.OnError_DoNotWarn,
				CommandTimeout = TimeSpan.FromHours(12),
			};
			
			SshCommandOutcome restoreResult = Ssh.ExecuteCommand(SshSession.QuoteCommand($"qm set {_vmId} --{setting.Name} {{0}} 1> /dev/null", setting.RawAttributes), longTransferOptions);
			if (!restoreResult.Success)
			{
				Tracer.Warn("Failed to restore " + deviceName, this);
				_onDiskRestoreFailure?.Invoke(deviceName);
			}
			else
			{
				_restoredDeviceNames.Add(sourceSetting.Name);
			}

			try
			{
				Ssh.Shell.Remove(hostDevicePath, options);
			}
			catch
			{
				Tracer.Warn("Failed to delete temp file: " + hostDevicePath, this);
			}
		}

		public void RestoreDevice(string deviceName, Stream rawSourceStream, IProgress<Common.Utils.Progressing.ActivityProgress<ProxmoxActivity>> progress, CancellationToken cancellation)
		{
			try
			{
				RestoreDeviceCore(deviceName, rawSourceStream, progress, cancellation);
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public virtual void FinishRestore(CancellationToken cancellation)
		{
			try
			{
				// For example, 3 included disks with 0 restored throws NoDisksRestored, while 3
				// with 1 restored continues; a restore with no included disks always passes.
				if (_includedDisks.Count > 0 && _restoredDeviceNames.Count == 0)
				{
					Tracer.Error($"No disks were restored successfully! Disk count: {_includedDisks.Count}", this);
					throw new ProxmoxException(ProxmoxException.Codes.NoDisksRestored);
				}

				CopyVmSettings();
				SetVmBootOrder();

				// To refresh the config file
				Ssh.ExecuteCommand(
					FormattableString.Invariant($"qm disk rescan --vmid {_vmId}"),
					SshCommandProfile.ReasonableSync with
					{
						CommandFlags = SshCommandFlags.OnError_DoNotWarn,
						Cancellation = cancellation,
					});
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public long GetStorageFreeSpace()
		{
			try
			{
				var s = StorageResource;

				Tracer.Trace("Storage info", s, this);

				// Missing sizes count as 0, so Maxdisk 100 and Disk 30 give 70, while missing
				// Maxdisk and Disk 30 give -30, which is clamped to 0.
				var freeBytes = s.Maxdisk.GetValueOrDefault() - s.Disk.GetValueOrDefault();

				return freeBytes < 0 ? 0 : freeBytes;
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public Shell.StatDirectoryInfo GetDirectoryInfo(string directoryName, CancellationToken cancellation)
		{
			try
			{
				return Ssh.Shell.GetDirectoryInfo(directoryName, SshCommandProfile.ReasonableSync with { Cancellation = cancellation });
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public (string FullPath, Shell.StatDirectoryInfo ReportedStorageInfo) GetTempDirectoryInfo(CancellationToken cancellation)
		{
			try
			{
				// Before any prepare call this falls back to the shared base directory without a
				// VM id, which is created if missing so it can be inspected.
				var directoryName = _hostAppDir ?? PveUtil.CombineHostPaths(HostTmpBaseDir, AppSubDir);
				var shell = Ssh.Shell;

				var commandOptions = SshCommandProfile.ReasonableSync with { Cancellation = cancellation };

				if (!shell.DirectoryExists(directoryName, commandOptions))
				{
					shell.MkDir(directoryName, commandOptions, true);
				}

				return (directoryName, shell.GetDirectoryInfo(directoryName, commandOptions));
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}

		public string GetRestoredVirtualMachineId()
		{
			try
			{
				return _vmId.ToString(CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				MapAndThrow(ExceptionDispatchInfo.Capture(e));
				throw;
			}
		}
	}

	public sealed class VmConfiguration : Common.Tracing.Formatters.IRenderableAsProperties
	{
		/// <summary>
		/// Multiline makes `^` and `$` match per line; a line like `scsi0:
		/// local-lvm:vm-100-disk-0,size=32G` gives name `scsi0` and value
		/// `local-lvm:vm-100-disk-0,size=32G`, and non-disk keys like `boot:` match as well because
		/// digits are optional.
		/// </summary>
		public static readonly Regex DeviceEntryPattern = new Regex(
			"^([a-z]+[0-9]*):(.*)$",
			RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.CultureInvariant);

		public readonly VmConfigSetting[] Settings;

		public VmConfiguration(string textConfig)
		{
			List<VmConfigSetting> list = new List<VmConfigSetting>();

			foreach (Match m in DeviceEntryPattern.Matches(textConfig))
			{
				// Trimming removes the space after the colon and any trailing carriage return,
				// which `$` leaves in place.
				list.Add(new VmConfigSetting(m.Groups[1].Value, m.Groups[2].Value.Trim(), -1L, "file"));
			}

			Settings = list.ToArray();
		}

		public void RenderTo(IDictionary<string, object> props)
		{
			props["Settings"] = Settings;
		}
	}

	/// <summary>
	/// Immutable description of one VM drive, rendered into trace properties.
	/// </summary>
	public sealed class VmDrive : Contracts.IVmDevice, Common.Tracing.Formatters.IRenderableAsProperties
	{
		private readonly string _name;
		private readonly string _file;
		private readonly string _storageId;
		private readonly long _physicalSizeInBytes;

		public VmDrive(string name, string file, string storageId, long physicalSizeInBytes)
		{
			_name = name;
			_file = file;
			_storageId = storageId;
			_physicalSizeInBytes = physicalSizeInBytes;
		}

		public string Name => _name;
		public string File => _file;
		public string StorageId => _storageId;
		public long PhysicalSizeInBytes => _physicalSizeInBytes;

		public void RenderTo(IDictionary<string, object> props)
		{
			props["Name"] = _name;
			props["File"] = _file;
			props["StorageId"] = _storageId;
			// Renders the size both as a plain byte count and in a binary-unit form.
			props["PhysicalSizeInBytes"] = Common.Core.ByteQuantityFormatter.ApplyDefault($"{_physicalSizeInBytes:D} ({_physicalSizeInBytes:?iB})");
		}
	}

	/// <summary>
	/// Holds the extents of one volume for one NBD map context, either as returned by `nbdinfo` or
	/// as a single fallback extent.
	/// </summary>
	public sealed class VolumeExtents<TCategory>
		where TCategory : Enum
	{
		public readonly long VolumeSize;
		public readonly string MapType;
		public readonly string VolumeName;
		public readonly ITraceSource Tracer;

		public readonly Extent<TCategory>[] DiscoveredExtents;
		public readonly Extent<TCategory>[] ResolvedExtents;

		internal VolumeExtents(string volumeName, string mapType, Extent<TCategory>[] discoveredExtents, long volumeSize, TCategory fallbackCategory, ITraceSource tracer)
		{
			VolumeSize = volumeSize;
			VolumeName = volumeName;
			MapType = mapType;
			Tracer = tracer;

			DiscoveredExtents = discoveredExtents;

			// Null means no map could be read, so one extent from offset 0 with length volumeSize
			// stands for the whole volume; e.g. a 10 GiB volume yields one extent of 10 GiB with
			// the fallback category.
			if (DiscoveredExtents is null)
			{
				Tracer.Debug("Using fallback extents for " + mapType, this);
				ResolvedExtents = new[] { new Extent<TCategory> { Offset = 0L, Length = volumeSize, Category = fallbackCategory, Description = "Fallback" } };
			}
			else
			{
				ResolvedExtents = DiscoveredExtents;
			}
			Tracer.Verbose($"Resolved {ResolvedExtents.Length} extent(s) for context \"{mapType}\" for {volumeName}", ResolvedExtents, this);
			Validate();
		}
		public VolumeExtents(string volumeName, NbdInfoList.NbdExport nbdExport, string mapType, long volumeSize, TCategory fallbackCategory, SshSession ssh, SshCommandProfile sshProfile, ITraceSource tracer)
			: this(volumeName, mapType, QueryExtents(ssh, volumeName, nbdExport, mapType, sshProfile, tracer), volumeSize, fallbackCategory, tracer)
		{
		}

		private void Validate()
		{
			try
			{
				// Checks that the extents cover the range from 0 to VolumeSize; on failure the
				// volume name and map type are added to the exception's Data before it is
				// rethrown.
				Extent.ValidateCover(ResolvedExtents, 0L, VolumeSize);
			}
			catch (Exception e)
			{
				e.Data["Volume"] = VolumeName;
				e.Data["MapType"] = MapType;
				throw;
			}
		}

		private static Extent<TCategory>[] QueryExtents(SshSession ssh, string volumeName, NbdInfoList.NbdExport nbdExport, string mapType, SshCommandProfile sshProfile, ITraceSource tracer)
		{
			// A null export or null context list counts as not exported, which returns null and
			// leads to the fallback extent.
			var exportHasMapLayer = nbdExport?.Contexts?.Contains(mapType) ?? false;

			if (!exportHasMapLayer)
			{
				tracer.Debug($"Map type {mapType} is not exported for {volumeName}", typeof(VolumeExtents<TCategory>));
				return null;
			}

			// Exit code 1 is listed as success so the call returns normally and the status can be
			// checked below.
			SshCommandOutcome cmdOutcome = ssh.ExecuteCommand(
				SshSession.QuoteCommand("nbdinfo --json --map={0} {1}", mapType, nbdExport.Uri),
				sshProfile with { SuccessExitCodes = new[] { 0, 1 } });

			if (cmdOutcome.Command.ExitStatus == 1)
			{
				// LocalHost.QemuNBD.list_export_dirty() is returning an empty list for all Proxmox export of type dirty-bitmap
				// even thou you can use https://libguestfs.org/nbdinfo.1.html#MAP to verify that there are data to list.
				// nbdinfo 1.0.7-0+deb11u1 at least.
				return null;
			}

			// The JSON output of `nbdinfo --json --map` is turned directly into the extent array.
			return Extent<TCategory>.DeserializeArray(cmdOutcome.Command.Result);
		}
	}
}
