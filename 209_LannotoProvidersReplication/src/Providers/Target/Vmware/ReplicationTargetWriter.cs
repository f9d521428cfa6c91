/*
 * Supplies disk data for one replication version by reading the disks of that version's VMware
 * snapshot. The constructor matches each replicated file to a snapshot disk through the disk's
 * backing UUID and notes whether zeros are to be written, which is true when the file is not a
 * full copy. OpenVirtualFile then opens a per-disk VmwareReplicationStream wrapped in a 512-byte
 * block stream, while raw files are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Providers.Vmware.vSphere;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware
{
	internal class ReplicationTargetWriter : Base.ReplicationTargetWriter
	{
		/// <summary>
		/// Keyed by FileSourcePath, case-insensitively; each value holds the snapshot disk and the
		/// writeZeros flag returned by OpenVirtualFile.
		/// </summary>
		private Dictionary<string, Tuple<VirtualDisk, bool>> virtualDisks;

		private VirtualMachineSnapshot snapshot;

		private VirtualMachine vm;

		private IVddkManaged vddk;

		private readonly VmwareSession session;

		private readonly Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOs;

		private readonly Lannoto.Providers.OptionSupport.OptionsManager optionsManager;

		private IVmwareControllerOptions VmwareControllerOptions =>
			optionsManager.GetOption<IVmwareControllerOptions>();

		internal ReplicationTargetWriter(DateTime version, ReplicationRepositoryProvider repo, ILogProvider logger, ReplicationFileDescriptor[] fileDescriptors, Func<DateTime, IVmwareControllerOptions, IVddkManaged> vddkFactory)
			: base(version, repo, logger, fileDescriptors, setReadOnly: false)
		{
			if (vddkFactory == null)
			{
				throw new ArgumentNullException(nameof(vddkFactory));
			}
			virtualDisks = new Dictionary<string, Tuple<VirtualDisk, bool>>(StringComparer.OrdinalIgnoreCase);
			snapshot = repo.VersionSnapshots[version];
			vm = repo.remoteVm;
			session = repo.s;
			hostOs = repo.HostOs;
			// Only disks with flat ver2 or SE sparse backing are kept, keyed by their backing
			// UUID, and ToDictionary throws if two disks share a UUID.
			Dictionary<string, VirtualDisk> dictionary = ((IEnumerable<VirtualDevice>)snapshot.config.hardware.device).OfType<VirtualDisk>().Where(delegate(VirtualDisk x)
			{
				if (!(x.backing is VirtualDiskFlatVer2BackingInfo))
				{
					return x.backing is VirtualDiskSeSparseBackingInfo;
				}
				return true;
			}).ToDictionary((VirtualDisk x) => (!(x.backing is VirtualDiskFlatVer2BackingInfo)) ? ((VirtualDiskSeSparseBackingInfo)x.backing).uuid : ((VirtualDiskFlatVer2BackingInfo)x.backing).uuid, (VirtualDisk x) => x, StringComparer.OrdinalIgnoreCase);
			foreach (ReplicationFile item in repo.Files(version))
			{
				// The id is taken as the text before the first '.', then before the first '\\'.
				// For example, "abc\\x.vmdk" becomes "abc\\x" and then "abc".
				string diskId = item.FileSourcePath.Split('.')[0].Split('\\')[0];
				// Matching is a case-insensitive substring test, so the first UUID that contains
				// the id wins. If none matches, the constructor throws "disk not found".
				KeyValuePair<string, VirtualDisk> keyValuePair = dictionary.FirstOrDefault((KeyValuePair<string, VirtualDisk> x) => x.Key.IndexOf(diskId, StringComparison.OrdinalIgnoreCase) >= 0);
				if (keyValuePair.Value == null)
				{
					throw new Exception("disk not found");
				}
				virtualDisks.Add(item.FileSourcePath, Tuple.Create(keyValuePair.Value, !item.FullCopy));
			}
			// This must come before the vddk factory call, because the VmwareControllerOptions
			// getter reads from optionsManager.
			optionsManager = new Lannoto.Providers.OptionSupport.OptionsManager(Lannoto.Providers.SblStore.SblStoreHelper.GetInception());
			vddk = vddkFactory(version, VmwareControllerOptions);
		}

		protected override Stream OpenVirtualFile(string path, bool vhdx, out bool writeZeros)
		{
			// An unregistered path throws KeyNotFoundException, and the vhdx flag is not used
			// here.
			Tuple<VirtualDisk, bool> tuple = virtualDisks[path];
			writeZeros = tuple.Item2;
			VmwareReplicationStream vmwareReplicationStream = new VmwareReplicationStream(session.SessionManager, vddk, vm, snapshot, tuple.Item1, hostOs, VmwareControllerOptions);
			try
			{
				// If building the wrapper throws, the inner stream is disposed and the error
				// rethrown. On success the wrapper owns it, since leaveOpen is false.
				return new BlockSafeStream(vmwareReplicationStream, 512uL, vmwareReplicationStream.Length, leaveOpen: false, allowActuallyUnsafeStreams: true);
			}
			catch
			{
				vmwareReplicationStream.Dispose();
				throw;
			}
		}

		protected override Stream OpenRawFile(string path, out bool writeZeros)
		{
			throw new NotSupportedException();
		}

		protected override bool Dispose(bool disposing)
		{
			// vddk and the options manager are released only when the base returns false from
			// Dispose.
			if (base.Dispose(disposing))
			{
				return true;
			}
			vddk.Dispose();
			optionsManager.Dispose();
			return false;
		}
	}
}
