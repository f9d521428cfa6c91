/*
 * Boots a Hyper-V virtual machine straight from a deduplicated backup, then hands its disks over
 * to a real restore. The constructor extracts the backup's mapping database and VM configuration
 * into a temporary folder. Start opens each backed-up virtual disk, wraps it in a differencing
 * stream and serves those streams over iSCSI. It then imports a renamed copy of the VM whose
 * drives point at the iSCSI disks, and starts it. While the VM runs, AttachRestoredStream places a
 * restored disk chain under each differencing stream, and StartMerge begins merging, after which
 * retries are refused. Dispose turns off and removes the VM and releases iSCSI, PowerShell, the
 * connections and the temporary folder; Start calls it itself when it fails.
 */
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Disk;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Job;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.MapProviders;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Streams;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.ISCSI;
using DiscUtils;
using DiscUtils.Vhd;
using DiscUtils.Vhdx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using BackupStorageConstants = Lannoto.Contracts.Data.DataTransfer.Constants;
using FileOp = Lannoto.Base.IO.FileOp;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;
using static Lannoto.Providers.HyperV.HyperVProviderV7;

namespace Lannoto.Providers.HyperV
{
	public class HyperVBootFromBackupProviderV7 : IHyperVBootFromBackupProvider, IDisposable
	{
		/// <summary>
		/// Single PowerShell instance shared by every command in the class. Each use clears its
		/// command list first, so two methods must not build or run commands on it at the same
		/// time.
		/// </summary>
		private readonly PowerShell powerShell;
		private readonly IProviderFactory factory;
		private readonly ILogProvider logger;
		/// <summary>
		/// Temporary folder holding the extracted mapping and lifetime databases, the VM
		/// configuration files, the differencing-stream files and the Snapshots folder. Dispose
		/// releases it last.
		/// </summary>
		private IDisposableTemporaryFolderProvider tempFolder;
		private readonly InstantBootParameters parameters;
		private string restoreSourcePath;
		/// <summary>
		/// One entry per opened backup disk. Start fills the list and Dispose disposes every entry,
		/// so an entry joins the list as soon as its disk is open and is cleaned up even if a later
		/// step of Start fails.
		/// </summary>
		private readonly List<ISCSIDiskConnection> connections = new List<ISCSIDiskConnection>();
		/// <summary>
		/// Name given to the imported VM. WaitUntilPoweredOff finds the VM by this exact name.
		/// </summary>
		private string bootVmName;
		private ISCSIManager iSCSIManager;
		/// <summary>
		/// Holds first the VM object from the Compare-VM report, then the imported VM returned by
		/// import-vm. Start-VM, Stop-VM and Remove-VM act on whichever object it holds.
		/// </summary>
		private PSObject powerShellVM;
		/// <summary>
		/// Set only after import-vm succeeds. Dispose turns off and removes the VM only when this
		/// is true, so a failure before import leaves Hyper-V untouched.
		/// </summary>
		private bool vmCreated = false;
		/// <summary>
		/// Set by StartMerge. Once true, IsRetryable returns false and
		/// CleanupRestoreStreamsForRetry throws.
		/// </summary>
		private bool mergeStarted = false;
		private readonly string clusterID;
		private readonly RepositoryProvider repoProvider;
		/// <summary>
		/// Null when no decryption key was supplied. It is passed as is to every backup read.
		/// </summary>
		private readonly Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey encryptionKey;
		/// <summary>
		/// Local path of the merged mapping database extracted by the constructor. Disk listing and
		/// config extraction read backup files through it.
		/// </summary>
		private readonly string tempMappingPath;
		/// <summary>
		/// Local copy of the VM configuration file that Compare-VM reads in Start.
		/// </summary>
		private readonly string tempConfigPath;
		/// <summary>
		/// Decoded GuestOsRestoreExtraInfo text. It is consulted only when is2016 is false, to turn
		/// backup paths into original file paths.
		/// </summary>
		private readonly string vssMetadata;
		/// <summary>
		/// Chooses how disk files are named. When true, backup paths are used directly; when false,
		/// original paths come from the VSS metadata and from substitutions.
		/// </summary>
		private readonly bool is2016;

		readonly string ManufacturerID;
		readonly string ProductID;

		#region Logging

		/// <summary>
		/// Overload for messages without an exception; forwards a null exception to the full
		/// overload.
		/// </summary>
		private void L(string methodName, string message, params object[] parameters)
		{
			L(methodName, null, message, parameters);
		}

		/// <summary>
		/// Writes a trace entry made of the prefix, the method name and the message. The message is
		/// formatted with string.Format, so it is a composite format string. With no logger nothing
		/// is written, not even to the console. Example: L("Start", "Disk {0}: {1}", 1, "a.vhdx")
		/// yields "HYPER-V_INSTANTBOOT: Start: Disk 1: a.vhdx".
		/// </summary>
		private void L(string methodName, Exception ex, string message, params object[] parameters)
		{
			if (logger == null)
				return;

			message = "HYPER-V_INSTANTBOOT: " + methodName + ": " + string.Format(message, parameters);

			if (ex == null)
				logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), message);
			else
				logger.Trace(logger.GetTypeMethodLabel(this.GetType().ToString(), methodName), message, ex);

			// Also echoes the message to the console when the process runs interactively.
			if (Environment.UserInteractive)
				Console.WriteLine(message);
		}

		#endregion

		/// <summary>
		/// Runs the whole instant boot in one pass and returns the backed-up disk paths through
		/// vmRestoreDisks. The steps depend on their order: disks must be open before the iSCSI
		/// server starts, the iSCSI disks must be verified before their device numbers are
		/// attached, and import-vm must run on the report only after all drive edits. Any exception
		/// is logged and rethrown, and the finally block then calls Dispose, so an instance whose
		/// Start failed is finished and must not be reused.
		/// </summary>
		public void Start(IBackupHistoryManager manager, out string[] vmRestoreDisks)
		{
			vmRestoreDisks = null;
			restoreSourcePath = (parameters.RestoreFromLocation).ToString();
			L("Start", "restoreSourcePath: {0}", restoreSourcePath);

			IFileLevelRestoreProvider itemLevelRestoreProvider = factory.ItemLevelRestoreProvider;

			L("Start", "tempFolder: {0}", tempFolder.FolderPath);

			bool success = false;

			try
			{
				L("Start", "version time: {0}", parameters.VersionTime);
				L("Start", "Decryption key present: {0}", !string.IsNullOrEmpty(parameters.DecryptionKey));

				L("Start", "Listing virtual disks in backup");
				// The disk list comes from the mapping database the constructor extracted for the
				// requested version time.
				string[] fullPaths = itemLevelRestoreProvider.ListVirtualDisksV7(parameters.RestoreFromLocation, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, encryptionKey, is2016, tempMappingPath, manager);
				vmRestoreDisks = fullPaths.Select(x => x).ToArray();

				L("Start", "Found {0} virtual disks:", fullPaths.Length);
				for (int i = 0; i < vmRestoreDisks.Length; i++)
					L("Start", "Disk {0}: {1}", i + 1, fullPaths[i]);

				// Disks are later matched to VM drives and to restored files by bare file name
				// alone, so two disks with the same lower-cased name would be ambiguous. Example:
				// "c:\a\Disk.vhdx" and "d:\b\disk.VHDX" both give "disk.vhdx", and the code throws
				// ALTERR_INSTANTBOOT_HYPERV_003 with that name.
				L("Start", "Checking for disks with identical filenames");
				for (int i = 0; i < fullPaths.Length - 1; i++)
				{
					string filename = Path.GetFileName(fullPaths[i]).ToLowerInvariant();
					for (int j = i + 1; j < fullPaths.Length; j++)
					{
						if (Path.GetFileName(fullPaths[j]).ToLowerInvariant() == filename)
						{
							throw new Exception("ALTERR_INSTANTBOOT_HYPERV_003|^|" + filename.Substring(0, filename.Length));
						}
					}
				}

				L("Start", "Opening virtual disks from backup drive");
				for (int i = 0; i < fullPaths.Length; i++)
				{
					Exception fileMetaDataFetchErrorException = null;
					// When is2016 is false, the name used for matching comes from the original
					// path recorded in the VSS metadata, not from the backup path. Any lookup
					// error stops the boot.
					var originalPath =
						is2016
							? vmRestoreDisks[i]
							: factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
								parameters.OldVmSystemGuid, vmRestoreDisks[i], out fileMetaDataFetchErrorException, logger);

					if (fileMetaDataFetchErrorException != null)
						throw new Exception("Could not find original path for file " + vmRestoreDisks[i]);

					var filename = Path.GetFileName(originalPath).ToLowerInvariant();
					L("Start", "Filename: {0}", filename);

					L("Start", "Opening virtual disk: {0}", fullPaths[i]);
					// A null ID means the disk could not be opened; the boot aborts with that
					// disk's name.
					string FLRDiskID = itemLevelRestoreProvider.OpenVirtualDiskV7(parameters.RestoreFromLocation, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, fullPaths[i], encryptionKey, is2016, false, tempMappingPath, manager);
					if (FLRDiskID == null)
					{
						L("Start", "Did not manage to open disk");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_005|^|" + filename);
					}

					L("Start", "Disk successfully opened. FLR ID: {0}", FLRDiskID);

					L("Start", "Getting virtual disk stream");
					Stream stream = itemLevelRestoreProvider.GetVirtualDiskStream(FLRDiskID);

					ISCSIDiskConnection connection = new ISCSIDiskConnection
					{
						provider = itemLevelRestoreProvider,
						FLRDiskID = FLRDiskID,
						virtualDiskStream = stream,
						fileName = filename
					};

					// Added before the differencing stream and image are built, so if either
					// throws, Dispose still reaches this connection through the list.
					connections.Add(connection);
					L("Start", "Connection added to list");

					// Generates GUID-named paths in the temp folder until one does not exist yet,
					// giving each disk its own file for the differencing stream.
					string randomFileName;
					do
					{
						randomFileName = Path.Combine(tempFolder.FolderPath, Guid.NewGuid().ToString());
					}
					while (File.Exists(randomFileName));

					L("Start", "Creating differencing stream ");
					try
					{
						// The differencing stream sits on top of the backup disk stream and uses
						// the file chosen above. AttachRestoredStream,
						// CleanupRestoreStreamsForRetry and StartMerge all act later on this
						// stream.
						connection.differencingStream = new DifferencingStream(connection.virtualDiskStream, randomFileName, false, 2 * 1024 * 1024);
					}
					catch (Exception ex)
					{
						L("Start", ex, "Error while creating differencing stream");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_004", ex);
					}

					L("Start", "Creating OnePassImage using differencing disk");
					connection.onePassImage = new OnePassImage(connection.fileName, (Stream)connection.differencingStream, logger);
					L("Start", "Disk opened successfully");
				}

				L("Start", "Removing invalid connections from list");
				// Walks the list backwards so that RemoveAt does not shift entries not yet
				// visited.
				for (int i = connections.Count - 1; i >= 0; i--)
				{
					if (connections[i].onePassImage == null)
					{
						L("Start", "Found invalid connection in list: {0}", connections[i].fileName);
						connections[i].Dispose();
						connections.RemoveAt(i);
					}
				}

				L("Start", "Starting iSCSI server");
				// The server is built from the final connection list, so the removal above must
				// happen first.
				iSCSIManager = new ISCSIManager(logger, connections, parameters.ISCSIiqn, parameters.ISCSIPort);
				try
				{
					iSCSIManager.StartServer();
				}
				catch (SocketException ex)
				{
					L("Start", "An error occurred while starting iscsi server");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_006", ex);
				}
				iSCSIManager.StartClient();

				// The client starts after the server. The disks must pass verification before
				// SwitchDisks is called; a failed verification aborts with
				// ALTERR_INSTANTBOOT_HYPERV_057.
				bool diskVerification = iSCSIManager.VerifyDisks();
				if (!diskVerification)
				{
					L("Start", "Verification failure");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_057");
				}
				iSCSIManager.SwitchDisks(false);

				// The new VM's snapshot and smart paging files go into the temp folder, so they
				// are removed with it in Dispose.
				string snapshotFolder = Path.Combine(tempFolder.FolderPath, "Snapshots");
				L("Start", "Creating snapshot directory for VM at {0}", snapshotFolder);
				Directory.CreateDirectory(snapshotFolder);
				
				L("Start", "Starting VM import");

					#region Powershell

				L("Start", "Running compare-vm");
				Collection<PSObject> results;
				PSObject result;
				try
				{
					powerShell.Commands.Clear();
					// Compare-VM with Copy and GenerateNewId only builds a compatibility report
					// for importing a copy of the extracted configuration under a new ID. Nothing
					// is registered in Hyper-V until import-vm below.
					powerShell.Commands.AddCommand("Compare-VM");
					powerShell.AddParameter("Path", tempConfigPath);
					powerShell.AddParameter("Copy");
					powerShell.AddParameter("GenerateNewId");
					powerShell.AddParameter("SmartPagingFilePath", snapshotFolder);
					powerShell.AddParameter("SnapshotFilePath", snapshotFolder);

					results = powerShell.Invoke();
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_022", ex);
				}
				// Exactly one report is expected; zero or several abort the boot.
				if (results.Count != 1)
				{
					L("Start", "compare-vm did not return only one object");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_023");
				}
				result = results[0];

				// The report's VM member is a not-yet-imported VM object. The rename and drive
				// changes below edit it before import.
				powerShellVM = new PSObject(result.Members["VM"].Value);

				string previousState = powerShellVM.Members["State"].Value.ToString().ToLowerInvariant();

				// A VM whose configuration is in the saved state is rejected.
				if (previousState == "saved")
				{
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_052");
				}

				// Example: NewRestoreVmName "Web01" gives "Web01 [Instant Boot]".
				bootVmName = parameters.NewRestoreVmName + " [Instant Boot]";
				L("Start", "The instant boot vm name will be: {0}", bootVmName);

				L("Start", "Renaming VM");
				try
				{
					powerShell.Commands.Clear();
					powerShell.Commands.AddCommand("Rename-VM");
					powerShell.AddParameter("NewName", bootVmName);
					powerShell.Invoke(new PSObject[] { powerShellVM });
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_024", ex);
				}

				L("Start", "Retrieving list of virtual disks in boot VM config");
				List<PSObject> vmDisks = GetVmHardDiskDrive(powerShellVM);
				// The drive list may lag behind. It is re-read once a second until it has at least
				// as many drives as open disks. The boot fails with ALTERR_INSTANTBOOT_HYPERV_026
				// once SleepAtMost returns false on the 30-second deadline.
				Deadline deadline = new Deadline(TimeSpan.FromSeconds(30));
				while (vmDisks.Count < connections.Count)
				{
					L("Start", "Waiting to get vmdisks.");
					if (!deadline.SleepAtMost(TimeSpan.FromSeconds(1)))
					{
						L("Start", "Instant boot vm config has less disks than the number of disks found in the backup");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_026");
					}
					vmDisks = GetVmHardDiskDrive(powerShellVM);
				}
				// Tracks connections already attached, so each backup disk maps to one drive and
				// the count check after the loop can prove that every disk was attached.
				List<ISCSIDiskConnection> usedConnections = new List<ISCSIDiskConnection>();
								
				L("Start", "Modifying boot vm config disks to attach iscsi disks");
				foreach (PSObject disk in vmDisks)
				{
					L("Start", "Processing disk");

					// Controller type, number and location are read before the drive is removed,
					// so the iSCSI disk can be attached in the same slot.
					PSObject controllerType = new PSObject(disk.Members["ControllerType"].Value);
					L("Start", "Controller type: {0}", controllerType);

					object controllerNumber = disk.Members["ControllerNumber"].Value;
					L("Start", "Controller number: {0}", controllerNumber);

					object controllerLocation = disk.Members["ControllerLocation"].Value;
					L("Start", "Controller location: {0}", controllerLocation);

					string filename = Path.GetFileName((string)disk.Members["Path"].Value).ToLowerInvariant();
					L("Start", "Filename: {0}", filename);

					int i;
					for (i = 0; i < connections.Count; i++)
					{
						if (connections[i].fileName == filename)
							break;
					}
					// A drive whose file name matches no open disk is left as it is.
					if(i >= connections.Count)
					{
						L("Start", "Could not find a disk connection associated with the filename, assuming that the disk is excluded");
						continue;
					}

					// A second drive naming a file that is already used aborts the boot.
					if (usedConnections.Any(t => filename == t.fileName))
					{
						L("Start", "duplicate virtual disk filename found: {0}", filename);
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_028");
					}
					usedConnections.Add(connections[i]);
					
					L("Start", "Finding windows disk associated with the found disk connection");
					// deviceNumber is the Windows disk number of the connected iSCSI disk; -1
					// means none was found.
					int disknumber = connections[i].deviceNumber;
					if(disknumber == -1)
					{
						L("Start", "Could not find windows disk associated with disk connection");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_029");
					}

					L("Start", "Removing disk from boot vm config");
					try
					{
						RemoveVmHardDiskDrive(disk);

						// Wait until the remove-drive action has completed, before we proceed with the attach-drive:
						int numOfDisksNow = GetVmHardDiskDrive(powerShellVM).Count;
						var stopwatch = new Stopwatch();
						stopwatch.Start();
						// Compares against the count read before the loop. Each earlier disk was
						// removed and re-added, so the count is back at that value and drops by
						// one when this removal takes effect. Example: with 3 drives, the wait
						// ends when Get-VMHardDiskDrive returns 2. After 30 seconds a
						// TimeoutException is raised and wrapped as ALTERR_INSTANTBOOT_HYPERV_030.
						while (numOfDisksNow == vmDisks.Count)
						{
							if (stopwatch.ElapsedMilliseconds > 30 * 1000)
								throw new System.TimeoutException("Remove-VMHardDiskDrive took long to process.");

							L("Start", "Waiting for Remove-VMHardDiskDrive to be completed.");
							Thread.Sleep(1000);
							numOfDisksNow = GetVmHardDiskDrive(powerShellVM).Count;
						}
					}
					catch (Exception ex)
					{
						L("Start", ex, "Powershell exception");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_030", ex);
					}

					L("Start", "Attaching disk to boot vm config");
					Collection<PSObject> attachResults = null;
					try
					{
						powerShell.Commands.Clear();
						powerShell.AddCommand("Add-VmHardDiskDrive");
						// Passthru makes the cmdlet return the added drive, so the single-result
						// check below can confirm the attach.
						powerShell.AddParameter("Passthru");
						powerShell.AddParameter("ControllerNumber", controllerNumber);
						powerShell.AddParameter("ControllerLocation", controllerLocation);
						powerShell.AddParameter("ControllerType", controllerType);
						powerShell.AddParameter("VM", powerShellVM);
						powerShell.AddParameter("DiskNumber", disknumber);

						attachResults = powerShell.Invoke();
					}
					catch (Exception ex)
					{
						L("Start", ex, "Powershell exception");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_032", ex);
					}
					if (attachResults.Count != 1)
					{
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_053");
					}
					L("Start", "disk attached successfully");

						#endregion
				}
				L("Start", "Finished attaching disks");
				// Every open disk must have been attached to some drive; a disk with no matching
				// drive in the config stops the boot.
				if (usedConnections.Count != connections.Count)
				{
					L("Start", "Not all opened disks were attached to the boot VM");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_033");
				}

				L("Start", "Removing all snapshots from VM");
				results = null;
				try
				{
					powerShell.Commands.Clear();
					powerShell.AddCommand("Get-VMSnapshot");
					// Snapshots are looked up on the report's VM object and fed straight into
					// Remove-VMSnapshot. When none are found, removal is skipped.
					results = powerShell.Invoke(new object[] { result.Members["VM"].Value });
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_034", ex);
				}
				if (results != null && results.Count > 0)
				{
					try
					{
						powerShell.Commands.Clear();
						powerShell.AddCommand("Remove-VMSnapshot");
						results = powerShell.Invoke(results);
					}
					catch (Exception ex)
					{
						L("Start", ex, "Powershell exception");
						throw new Exception("ALTERR_INSTANTBOOT_HYPERV_035", ex);
					}
				}

				// All network adapters are disconnected before import only when DisableNicCard is
				// true.
				if (parameters.DisableNicCard == true)
				{
					L("Start", "Removing vm nic");
					DisconnectAllNics(result.Members["VM"].Value);
				}

				L("Start", "Removing vm saved state");
				results = null;
				try
				{
					powerShell.Commands.Clear();
					powerShell.AddCommand("Remove-VMSavedState");
					results = powerShell.Invoke(new Object[] { result.Members["VM"].Value });
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_034", ex);
				}

				L("Start", "Scanning boot vm config for any remaining incompatibilities");
				try
				{
					powerShell.Commands.Clear();
					powerShell.AddCommand("Compare-VM");
					// A second Compare-VM over the edited report lists the incompatibilities that
					// remain after the edits.
					powerShell.AddParameter("CompatibilityReport", result);

					results = powerShell.Invoke();
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_036", ex);
				}
				if (results.Count != 1)
				{
					L("Start", "compare-vm did not return only one object");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_037");
				}
				result = results[0];
				// A null Incompatibilities member counts as none; an empty array also passes.
				if (result.Members["Incompatibilities"].Value != null)
				{
					List<PSObject> incompatibilities = (result.Members["Incompatibilities"].Value as object[]).Select(x => new PSObject(x)).ToList();
					if (incompatibilities.Count != 0)
					{
						L("Start", "Boot vm config contained incompatibilities");
						bool resololved = true;
						foreach(PSObject x in incompatibilities)
						{
							long ID = (long)x.Members["MessageID"].Value;
							// Logging is wrapped so that a missing Message or Source member does
							// not stop resolution.
							try
							{
								L("Start", "Incompatibility ID: {0}, Message: {1}", ID, x.Members["Message"].Value);
								L("Start", "Source: {0}", x.Members["Source"].Value);
							}
							catch { }
							// Only two IDs are handled: 33012 by disconnecting the adapter given
							// in Source, and 40010 by removing the drive given in Source. Any
							// other ID is logged and marks the report unresolved. The boot fails
							// only after all entries have been processed, so every unresolved ID
							// appears in the log.
							if(ID == 33012)
							{
								L("Start", "Resolving");
								DisconnectNic(x.Members["Source"].Value);
								L("Start", "Resolved");
							}
							else if (ID == 40010)
							{
								L("Start", "Resolving");
								RemoveVmHardDiskDrive(x.Members["Source"].Value);
								L("Start", "Resolved");
							}
							else
							{
								L("Start", "Cannot resolve incompatibility ID: {0}", ID);
								resololved = false;
							}
						}
						if(!resololved)
						{
							throw new Exception("ALTERR_INSTANTBOOT_HYPERV_038");
						}
					}
				}
				else
				{
					L("Start", "No remaining incompatibilities were found.");
				}

				L("Start", "Importing boot VM");
				try
				{
					powerShell.Commands.Clear();
					// Import uses the same report object whose incompatibilities were just
					// resolved.
					powerShell.AddCommand("import-vm");
					powerShell.AddParameter("CompatibilityReport", result);

					results = powerShell.Invoke();
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_039", ex);
				}
				if (results.Count != 1)
				{
					L("Start", "import-vm did not return only one object");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_040");
				}

				// From here the VM exists in Hyper-V, so any later failure makes Dispose turn it
				// off and remove it.
				powerShellVM = results[0];
				vmCreated = true;

					#region Non-PowerShell
				
				L("Start", "Starting VM");
				try
				{
					powerShell.Commands.Clear();
					powerShell.Commands.AddCommand("Start-VM");
					powerShell.Invoke(new PSObject[] { powerShellVM });
				}
				catch (Exception ex)
				{
					L("Start", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_041", ex);
				}

					#endregion

				L("Start", "Instant boot complete");
				success = true;
			}
			catch (Exception ex)
			{
				L("Start", ex, "ERROR: an exception occurred while initializing instant boot");
				throw;
			}
			finally
			{
				// On failure, Dispose releases whatever has been set up so far.
				if (success)
					L("Start", "Instant boot successful");
				else
				{
					L("Start", "Instant boot unsuccessful");
					Dispose();
				}
			}
		}
		/// <summary>
		/// Returns the drives of the given VM object as a list; any PowerShell error becomes
		/// ALTERR_INSTANTBOOT_HYPERV_025. It is called repeatedly while polling, so it clears the
		/// shared command list each time.
		/// </summary>
		private List<PSObject> GetVmHardDiskDrive(PSObject psVM)
		{
			try
			{
				powerShell.Commands.Clear();
				powerShell.AddCommand("Get-VMHardDiskDrive");
				return powerShell.Invoke(new PSObject[] { psVM }).ToList();
			}
			catch (Exception ex)
			{
				L("GetVmHardDiskDrive", ex, "Powershell exception");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_025", ex);
			}
		}
		/// <summary>
		/// Pipes the given object into Remove-VMHardDiskDrive. Start uses it both for drives in the
		/// report and for incompatibility sources.
		/// </summary>
		private void RemoveVmHardDiskDrive(object disk)
		{
			try
			{
				powerShell.Commands.Clear();
				powerShell.AddCommand("Remove-VMHardDiskDrive");
				powerShell.Invoke(new object[] { disk });
			}
			catch (Exception ex)
			{
				L("RemoveVmHardDiskDrive", ex, "Powershell exception");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_054", ex);
			}
		}
		/// <summary>
		/// Pipes the arguments into Disconnect-VMNetworkAdapter; errors are wrapped with
		/// ALTERR_INSTANTBOOT_HYPERV_035.
		/// </summary>
		private void DisconnectNic(params object[] nic)
		{
			try
			{
				powerShell.Commands.Clear();
				powerShell.AddCommand("Disconnect-VMNetworkAdapter");
				powerShell.Invoke(nic);
			}
			catch (Exception ex)
			{
				L("DisconnectAllNics", ex, "Powershell exception");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_035", ex);
			}
		}
		/// <summary>
		/// Lists the VM's network adapters and passes them to DisconnectNic. With no adapters it
		/// does nothing.
		/// </summary>
		private void DisconnectAllNics(object VM)
		{
			Collection<PSObject> results = null;
			try
			{
				powerShell.Commands.Clear();
				powerShell.AddCommand("Get-VMNetworkAdapter");
				results = powerShell.Invoke(new object[] { VM });
			}
			catch (Exception ex)
			{
				L("DisconnectAllNics", ex, "Powershell exception");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_034", ex);
			}
			if (results != null && results.Count > 0)
			{
				DisconnectNic(results);
			}
		}
		/// <summary>
		/// Drops the restore stream from every differencing stream so a later AttachRestoredStream
		/// can start over. It throws once StartMerge has run.
		/// </summary>
		public void CleanupRestoreStreamsForRetry()
		{
			if(mergeStarted)
			{
				throw new Exception();
			}
			if(connections == null)
			{
				throw new NullReferenceException("connections");
			}
			foreach(ISCSIDiskConnection connection in connections)
			{
				if (connection.differencingStream != null)
					connection.differencingStream.ClearRestoreStream();
			}
		}
		/// <summary>
		/// Places a restored disk file under its booted disk. The mappings dictionary links VM
		/// paths (keys) to restored paths (values); the key whose value equals path, ignoring case,
		/// gives the disk's VM path. Substitution keys are lower-cased into a new dictionary
		/// because OpenStream looks them up with a lower-cased original path.
		/// </summary>
		public void AttachRestoredStream(string path, List<BackupFile> restoreFileList, Dictionary<string, string> mappings, SortedList<string, string> substitutions)
		{
			var lowerCaseSubstitutions = substitutions.ToDictionary(s => s.Key.ToLowerInvariant(), s => s.Value);

			L("AttachRestoredStream", "Attaching restore stream: {0}", path);

			string vmPath = mappings.Where(x => string.Equals(path, x.Value, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).FirstOrDefault();
			if (vmPath == null)
			{
				L("AttachRestoredStream", "initial mapping failed");
				throw new Exception("initial mapping failed");
			}
			
			Exception fileMetaDataFetchErrorException = null;

			var restoredStreamPath =
				is2016
					? vmPath
					: factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
						parameters.OldVmSystemGuid, vmPath, out fileMetaDataFetchErrorException, logger);

			if (fileMetaDataFetchErrorException != null)
				throw new Exception("Could not find original path for file " + vmPath);

			L("AttachRestoredStream", "finding disk connection with matching filename");
			string filename = Path.GetFileName(restoredStreamPath).ToLowerInvariant();
			// Matched by lower-cased file name, the same key Start stored in connection.fileName.
			ISCSIDiskConnection connection = connections.FirstOrDefault(x => Path.GetFileName(x.fileName).ToLowerInvariant() == filename);
			if (connection == null)
			{
				L("AttachRestoredStream", "Could not find disk connection matching the filename");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_043");
			}

			L("AttachRestoredStream", "Opening stream");
			Stream openedStream;
			try
			{
				// OpenStream receives the lower-cased path and repeats the mapping lookup, because
				// it needs the VM path for its own choice of file.
				openedStream = OpenStream(path.ToLowerInvariant(), connection, restoreFileList, mappings, lowerCaseSubstitutions);
			}
			catch (Exception ex)
			{
				L("AttachRestoredStream", ex, "Could not open restored virtual disk");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_044", ex);
			}

			L("AttachRestoredStream", "Attaching opened disk to disk connection");
			// The restored disk content becomes the differencing stream's restore stream, with
			// both flags set to true.
			connection.differencingStream.SetRestoreStream(openedStream, true, true);
			L("AttachRestoredStream", "Disk attached successfully");
		}
		/// <summary>
		/// Opens an existing file for exclusive read/write access with write-through. It adds the
		/// \\?\ prefix so paths longer than the usual Windows limit work, which means path must be
		/// absolute. The last Win32 error is read right after CreateFile, before another call can
		/// overwrite it, and an invalid handle throws a Win32Exception with that code.
		/// </summary>
		private static FileStream OpenFile(string path)
		{
			FileStream result = null;
			bool success = false;
			try
			{				
				Microsoft.Win32.SafeHandles.SafeFileHandle h = LongPathSupport.CreateFile("\\\\?\\" + path, LongPathSupport.EFileAccess.GenericAll, LongPathSupport.EFileShare.None, IntPtr.Zero, LongPathSupport.ECreationDisposition.OpenExisting, LongPathSupport.EFileAttributes.Write_Through, IntPtr.Zero);
                int errno = Marshal.GetLastWin32Error();
                if (h.IsInvalid)
				{
					throw new Win32Exception(errno);
				}
				result = new FileStream(h, FileAccess.ReadWrite);
				success = true;
				return result;
			}
			finally
			{
				// Disposes the stream only when something failed after it was created.
				if (!success)
					result?.Dispose();
			}
		}
		/// <summary>
		/// Opens the restored disk file named by path plus all its parent files, and returns the
		/// content of the assembled disk chain, which is also kept on
		/// connection.restoreVirtualDisk. The file extension picks the vhdx or vhd reader; any
		/// other extension throws. On failure, every disk image and stream opened so far is
		/// disposed before the exception is rethrown.
		/// </summary>
		private Stream OpenStream(string path, ISCSIDiskConnection connection, List<BackupFile> RestoreFileList, Dictionary<string, string> mappings, Dictionary<string, string> substitutions)
		{
			string tag = "OpenStream";
			List<Stream> streams = new List<Stream>();

			// prevPath first holds the VM path mapped to this restored path. In each branch it
			// then holds the file currently being read, so relative parent locators resolve
			// against that file's folder.
			string prevPath = mappings.Where(x => string.Equals(path, x.Value, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).FirstOrDefault();
			if (prevPath == null)
			{
				L(tag, "initial mapping failed");
				throw new Exception("initial mapping failed");
			}
			L(tag, "Mapped path to {0}", prevPath);

			Exception fileMetaDataFetchErrorException = null;

			var restoredStreamPath =
				is2016
					? prevPath
					: factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata,
						parameters.OldVmSystemGuid, prevPath, out fileMetaDataFetchErrorException, logger).ToLowerInvariant();

			if (fileMetaDataFetchErrorException != null)
				throw new Exception("Could not find original path for file " + prevPath);

			var filename = Path.GetFileName(prevPath);

			var backupFile = RestoreFileList.FirstOrDefault(y => String.Equals(filename, y.BackupFileName, StringComparison.OrdinalIgnoreCase));

			if (path.EndsWith(".avhdx", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
			{
				L(tag, "Disk type is a/vhdx");
				List<DiscUtils.Vhdx.DiskImageFile> disks = new List<DiscUtils.Vhdx.DiskImageFile>();
				try
				{
					L(tag, "Opening file");
					prevPath = path;

					// When is2016 is false, the child file is chosen by the original file name. An
					// entry in substitutions keyed by the lower-cased original path wins;
					// otherwise the original file name is placed in path's folder. Example: path
					// "e:\r\x.avhdx" with original "c:\vm\disk_a.avhdx" and no substitution gives
					// "e:\r\disk_a.avhdx".
					if (!is2016)
					{
						if (substitutions.TryGetValue(restoredStreamPath, out prevPath))
						{
							L(tag, "substituting \"" + restoredStreamPath + "\" with \"" + prevPath + "\"");
						}
						else
						{
							prevPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(restoredStreamPath)).ToLowerInvariant();	
							L(tag, "no substitution found. mapping \"" + path + "\" to \"" + prevPath + "\"");
						}
					}

					// The raw file is wrapped by GetCleanVHDXStream. If that throws, the file is
					// closed here, because the streams list does not hold it yet.
					FileStream fs = OpenFile(prevPath);
					try
					{
						streams.Add(factory.VhdxUtils.GetCleanVHDXStream(fs, logger));
					}
					catch
					{
						fs.Dispose();
						throw;
					}
					// With Ownership.Dispose, the image disposes its stream. The chain cannot be
					// followed without metadata, so an image lacking it stops the open.
					disks.Add(new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.Dispose, false));
					if (!disks[disks.Count - 1].HasMetadata)
					{
						L(tag, "Could not load file metadata. Cannot rebuild the vhdx chain");
						throw new Exception("avhdx metadata not loaded correctly - cannot rebuild chain");
					}
					// Each pass adds at most one parent. Locators are limited to relative_path and
					// absolute_win32_path and ordered by key descending, so relative_path is tried
					// before absolute_win32_path. A relative value is resolved against the current
					// file's folder. Only candidates ending in .vhdx or .avhdx count, and the
					// first one is opened and ends the pass. A candidate that cannot be opened
					// aborts the whole chain rather than moving on. With no usable candidate, the
					// chain is taken as complete.
					while (disks[disks.Count - 1].NeedsParent)
					{
						L(tag, "Searching for parent");
						bool found = false;
						foreach (var parentLocatorValue in (disks[disks.Count - 1].Information.ParentLocatorEntries)
							.Where(x => x.Key == "relative_path" || x.Key == "absolute_win32_path")
							.OrderByDescending(x => x.Key)
							.Select(x => x.Key == "relative_path" ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(prevPath), x.Value)).ToLowerInvariant() : Path.GetFullPath(x.Value).ToLowerInvariant())
							.Where(x => x.EndsWith(".vhdx") || x.EndsWith(".avhdx")))
						{
							L(tag, "Processing parent locator entry: {0}", parentLocatorValue);

							L(tag, "Opening file");
							FileStream fs2 = OpenFile(parentLocatorValue);
							Stream virtualdiskStream2;
							try
							{
								virtualdiskStream2 = factory.VhdxUtils.GetCleanVHDXStream(fs2, logger);
							}
							catch
							{
								fs2.Dispose();
								throw;
							}

							found = true;
							prevPath = parentLocatorValue;

							L(tag, "Adding file stream to list of streams");
							streams.Add(virtualdiskStream2);

							L(tag, "Opening virtual disk file as vhdx");
								
							DiscUtils.Vhdx.DiskImageFile parentVirtualDiskStream = new DiscUtils.Vhdx.DiskImageFile(streams.Last(), Ownership.Dispose, false);
							
							L(tag, "Adding opened disk to list");
							disks.Add(parentVirtualDiskStream);

							if (!disks[disks.Count - 1].HasMetadata)
							{
								L(tag, "The opened disk does not have proper metadata available");
								throw new Exception("avhdx metadata not loaded correctly - cannot rebuild chain");
							}

							L(tag, "Adding virtual disk to chain");
							break;
						}
						if (!found)
						{
							L(tag, "Parent not found. Chain should be complete");
							break;
						}
					}
					// A replay log issue in any image rejects the whole chain.
					for (int i = 0; i < disks.Count; i++)
					{
						if(disks[i].HasReplayLogIssues)
						{
							throw new Exception("One of the files in the chain has ReplayLog issues");
						}
					}
					L(tag, "opening chain as vhdx and attaching to disk connection");
					// Images are passed child first, in the order collected, and the Disk takes
					// ownership of them.
					connection.restoreVirtualDisk = new DiscUtils.Vhdx.Disk(disks.ToArray(), Ownership.Dispose);

					return connection.restoreVirtualDisk.Content;
				}
				catch (Exception ex)
				{
					L(tag, ex, "An exception occurred while opening disk");
					// Disposes both the images and the streams they were built on, then rethrows
					// the exception.
					foreach (var d in disks)
						d.Dispose();
					
					foreach (var s in streams)
						s.Dispose();

					L(tag, "finished disposing streams and virtual disks");
					throw;
				}
			}
			else if (path.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))
			{
				// Chooses the child file the same way as the vhdx branch, but reads the raw file
				// stream directly.
				List<DiscUtils.Vhd.DiskImageFile> disks = new List<DiscUtils.Vhd.DiskImageFile>();
				try
				{
					L(tag, "Opening file");
					prevPath = path;

					if (!is2016)
					{
						if (substitutions.TryGetValue(restoredStreamPath, out prevPath))
						{
							L(tag, "substituting \"" + restoredStreamPath + "\" with \"" + prevPath + "\"");
						}
						else
						{
							prevPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(restoredStreamPath)).ToLowerInvariant();	
							L(tag, "no substitution found. mapping \"" + path + "\" to \"" + prevPath + "\"");
						}
					}

					FileStream fs = OpenFile(prevPath);
					streams.Add(fs);
					disks.Add(new DiscUtils.Vhd.DiskImageFile(streams.Last(), Ownership.Dispose));
					
					while (disks[disks.Count - 1].NeedsParent)
					{
						L(tag, "Searching for parent");

						bool found = false;
						// Locators starting with .\ or ..\ are resolved against the current file's
						// folder; others are taken as full paths. Only .vhd and .avhd candidates
						// count. As in the vhdx branch, the first one is opened, a failure to open
						// aborts the chain, and no candidate means the chain is complete.
						var restoredParentPathFromMetaData = disks[disks.Count - 1].Information.DynamicParentLocators
							.Select(x => x.StartsWith(".\\") || x.StartsWith("..\\") ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(prevPath), x)).ToLowerInvariant() : Path.GetFullPath(x).ToLowerInvariant())
							.Where(x => x.EndsWith(".avhd", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase));

						foreach (var restoredParentPath in restoredParentPathFromMetaData)
						{
							L(tag, "processing parent locator path: {0}", restoredParentPath);
							L(tag, "Restored path: {0}", restoredParentPath);

							L(tag, "Opening file");

							FileStream fs2 = OpenFile(restoredParentPath);
							found = true;
							prevPath = restoredParentPath;

							L(tag, "Adding file stream to list of streams");
							streams.Add(fs2);

							L(tag, "Opening virtual disk file as vhd");
							DiscUtils.Vhd.DiskImageFile parentVirtualDiskStream2 = new DiscUtils.Vhd.DiskImageFile(streams.Last(), Ownership.Dispose);
							
							L(tag, "Adding opened disk to list");
							disks.Add(parentVirtualDiskStream2);

							L(tag, "Adding virtual disk to chain");
							break;
						}
						if (!found)
						{
							L(tag, "Parent not found. Chain should be complete");
							break;
						}
					}
					L(tag, "Opening virtual disk chain as vhd and attaching it to disk connection");

					// The chain is passed child first, and the Disk takes ownership of every
					// image.
					connection.restoreVirtualDisk = new DiscUtils.Vhd.Disk(disks.ToArray(), Ownership.Dispose);
					L(tag, "Opened successfully");
					
					return connection.restoreVirtualDisk.Content;
				}
				catch (Exception ex)
				{
					L(tag, ex, "An exception occurred while opening disk");
					
					foreach (var d in disks)
						d.Dispose();
					
					foreach (var s in streams)
						s.Dispose();

					L(tag, "finished disposing streams and virtual disks");

					throw;
				}
			}
			else
			{
				L(tag, "Virtual disk is of an unknown type");
				throw new Exception("Virtual disk is of an unknown type");
			}
		}
		/// <summary>
		/// Finds the connection whose file name matches originalPath and starts merging its
		/// differencing stream, which it returns to the caller. When is2016 is false, originalPath
		/// is first resolved through the VSS metadata. mergeStarted is set before Merge is called,
		/// so even a failing Merge leaves the provider non-retryable. A missing connection throws
		/// ALTERR_INSTANTBOOT_HYPERV_045, and path is only logged.
		/// </summary>
		public Stream StartMerge(string path, string originalPath)
		{
			L("StartMerge", "Starting merge for filepath: {0}", path);

			Exception fileMetaDataFetchErrorException = null;

			var restoredDifferencingFilePath =
				is2016
					? originalPath
					: factory.VssMetadataProvider.GetVssMetadataOriginalPath(vssMetadata, parameters.OldVmSystemGuid,
						originalPath, out fileMetaDataFetchErrorException, logger);

			if (fileMetaDataFetchErrorException != null)
				throw new Exception("Could not find original path for file " + originalPath);

			string filename = Path.GetFileName(restoredDifferencingFilePath).ToLowerInvariant();

			L("StartMerge", "Locating matching disk connection");
			ISCSIDiskConnection connection = connections.FirstOrDefault(x => Path.GetFileName(x.fileName).ToLowerInvariant() == filename);
			if(connection == null)
			{
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_045");
			}

			L("StartMerge", "Initiating merge");
			mergeStarted = true;
			connection.differencingStream.Merge();
			L("StartMerge", "Merge started");

			return connection.differencingStream;
		}
		/// <summary>
		/// Polls Get-VM once a second, sleeping before each check, until the VM named bootVmName
		/// reports the state "Off" (a case-sensitive comparison). It also returns when not exactly
		/// one VM has that name, for example after the VM was removed. The command is added once
		/// and re-invoked on each pass, so no other method may use the shared PowerShell instance
		/// while this waits.
		/// </summary>
		public void WaitUntilPoweredOff()
		{
			L("WaitUntilPoweredOff", "Waiting for boot vm to be powered off");
			powerShell.Commands.Clear();
			powerShell.AddCommand("Get-VM");
			string state;
			do
			{
				Thread.Sleep(1000);

				try
				{
					var machines = powerShell.Invoke().Where(x => bootVmName.Equals((string)x.Members["VMName"].Value)).ToArray();

					if (machines.Length != 1)
						break;

					state = (string)new PSObject(machines[0].Members["State"].Value).Methods["ToString"].Invoke();

				}
				catch (Exception ex)
				{
					L("WaitUntilPoweredOff", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_046", ex);
				}
			}
			while (state != "Off");
		}
		/// <summary>
		/// Stops the VM and reports whether the held VM object's State then reads "off", ignoring
		/// case. The inner handler wraps errors with ALTERR_INSTANTBOOT_HYPERV_047, and the outer
		/// one logs and turns any failure into false, so callers never see an exception from here.
		/// </summary>
		public bool ShutdownVm()
		{
			try
			{
				try
				{
					powerShell.Commands.Clear();
					powerShell.AddCommand("Stop-VM");

					powerShell.Invoke(new PSObject[] { powerShellVM });
					string state = powerShellVM.Members["State"].Value.ToString().ToLowerInvariant();

					return string.Equals("off", state);
				}
				catch (Exception ex)
				{
					L("ShutdownVm", ex, "Powershell exception");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_047", ex);
				}
			}
			catch (Exception ex)
			{
				L("ShutdownVm", "VM could not be shut down", ex);
				return false;
			}
		}
		/// <summary>
		/// Prepares everything Start needs, in an order that matters. The iSCSI initiator service
		/// must be running first. Then the repository realm is opened, and the history entry for
		/// the version time decides is2016 and supplies the VSS metadata. The mapping database,
		/// plus the lifetime database for incremental mappings, is fetched into the temp folder,
		/// and its file list is used to extract the VM configuration. PowerShell is created last.
		/// </summary>
		public HyperVBootFromBackupProviderV7(IProviderFactory factory, InstantBootParameters parameters, Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider config, string clusterID, Contracts.Interfaces.BackupData.IBackupHistoryManager backupHistoryManager, ILogProvider logger = null)
		{
			L("Constructor", "Instantiating provider");

			this.clusterID = clusterID;
			this.factory = factory;
			this.parameters = parameters;
			this.logger = logger;
			string dummy = "Msft Virtual Disk";
			// ManufacturerID takes the first eight characters of the string and ProductID the
			// rest, each trimmed.
			ManufacturerID = dummy.Substring(0, 8).Trim();
			ProductID = dummy.Substring(8).Trim();

			tempFolder = factory.GetIDisposableTempFolderProvider();

			// Fails with ALTERR_INSTANTBOOT_HYPERV_050 unless the Windows service named MSiSCSI is
			// running.
			using (ServiceController iSCSIServiceController = new ServiceController("MSiSCSI"))
			{
				if (iSCSIServiceController.Status != ServiceControllerStatus.Running)
				{
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050");
				}
			}
			if (!string.IsNullOrEmpty(parameters.DecryptionKey))
			{
				// A key is derived only when a key string is given, using AES256, the storage
				// pepper and the fixed arguments shown.
				this.encryptionKey = Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey.Create(Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.AES256, parameters.DecryptionKey, BackupStorageConstants.DedupPwdPepper, 100000);
			}			
			
			L("Constructor", "creating repository provider");
			this.repoProvider = new RepositoryProvider(config, tempFolder.FolderPath, logger);

			repoProvider.OpenRealmFolder(parameters.RestoreFromLocation.ToString());

			L("Constructor", "Geting backup history entry: " + parameters.VersionTime.ToString(CultureInfo.InvariantCulture));

			BackupHistory entry = backupHistoryManager.GetHistoryEntry(parameters.VersionTime, Contracts.Data.DataTransfer.TimestampType.BackupTime, true);
			// Example: a HostOperatingSystem value of 15 gives true, while 14 or 50 gives false.
			is2016 = (int)entry.HostOperatingSystem >= 15 && (int) entry.HostOperatingSystem < 50;
			string str = entry.GuestOsRestoreExtraInfo;

			L("Constructor", "History Entry Retrieved");
			// Valid Base64 text is decoded as UTF-8. Any other text fails the decode, is
			// re-encoded and decoded back, which leaves it unchanged. A null value leaves
			// vssMetadata null.
			if (str != null)
			{
				byte[] bytes;
				try
				{
					bytes = Convert.FromBase64String(str);
				}
				catch
				{
					str = Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
					bytes = Convert.FromBase64String(str);
				}
				vssMetadata = Encoding.UTF8.GetString(bytes);
			}

			Record lifetimeDB = null;

			L("Constructor", "opening tracking file");
			// The tracking file stays locked for reading while the mapping database is located and
			// extracted. The lock is released before the lifetime database is fetched.
			using (Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile.Locker trackingFileLocker = repoProvider.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
			{
				L("Constructor", "finding tracked vm mapping");
				Record mappingDB = repoProvider.TrackingFile.FindTrackedMappingDbOrSimilar(parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime);
				if (mappingDB == null)
				{
					L("Constructor", "could not find tracked vm mapping");
					throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
				}
				// An incremental or incremental-copy mapping also needs the VM's lifetime
				// database; without it the constructor fails with the same partial-mapping code.
				if (mappingDB.Category == Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories.MappingsDBIncremental || mappingDB.Category == Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories.MappingsDBIncrementalCopy)
				{
					lifetimeDB = repoProvider.TrackingFile.FindTrackedLifetimeDb(parameters.CustomerId, clusterID, parameters.OldVmSystemGuid);
					if (lifetimeDB == null)
					{
						L("Constructor", "could not find tracked vm lifetime");
						throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");
					}
				}

				L("Constructor", "extracting vm mapping");
				RestoreDescriptor restore = new RestoreDescriptor(parameters.VersionTime, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, tempFolder.FolderPath, encryptionKey, logger);
				// Extracts the mapping database into the temp folder; the path of the merged copy
				// is kept for all later reads.
				Lannoto.Providers.Deduplication.Data.GetMappingDbOrSimilarReturn mapCtx = RepositoryBackupContextHelper.GetMappingDbOrSimilar(trackingFileLocker, tempFolder.FolderPath, restore, repoProvider, new Telemetry());

				tempMappingPath = mapCtx.ActualMergedMappingDbPath;
			}

			string lifetimeLocalPath = null;
			if (lifetimeDB != null)
			{
				// The lifetime database is copied into the temp folder under its own file name and
				// decrypted with the same key.
				lifetimeLocalPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(lifetimeDB.GetFilePath(repoProvider.SelectedRealmPathProvider)));
				using (CompatibleFileStream stream = new CompatibleFileStream(lifetimeLocalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, logger))
				{
					repoProvider.FetchFile(lifetimeDB, stream, encryptionKey);
				}
			}
			
			L("Constructor", "Getting backup file list");
			string[] backupFileList;
			using (MappingDatabase db = new MappingDatabase(tempMappingPath, lifetimeLocalPath, logger))
			{
				db.Open(FileMode.Open);
				// Only the first item of each tuple is kept: the backed-up file path.
				backupFileList = db.GetAllFilePaths().Select(x => x.Item1).ToArray();
			}

			// The configuration and runtime files are required, and a missing one throws
			// ALTERR_INSTANTBOOT_HYPERV_051; the VM state file is optional. All are extracted side
			// by side in the temp folder as read-only hidden files. Only the configuration file's
			// path is kept, for Compare-VM.
			if (is2016)
			{
				//THIS PART CANNOT RELY ON OPERATING SYSTEM EXTENSIONS DURING 2016 BECAUSE THE METADATA IS NOT AVAILABLE IN AVHDX
				//retrieve the main configuration file (*.vmcx for 2016, and *.xml for 2012(R2)) 
				L("Constructor", "finding vm config");
				string configFilePath = backupFileList.FirstOrDefault(SourceFileTypes.IsConfigFile);
				if (configFilePath == null)
				{
					L("Constructor", "could not find vm config");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_051");
				}

				L("Constructor", "extracting vm config");
				tempConfigPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configFilePath));
				using (OnePassStreamV7 stream = new OnePassStreamV7(factory, logger, "config", repoProvider, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, configFilePath, encryptionKey, false, tempMappingPath, 32))
				using (CompatibleFileStream output = new CompatibleFileStream(tempConfigPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, (FileOp.FileAttrib)(FileOp.FileAttrib.FILE_ATTRIBUTE_READONLY | FileOp.FileAttrib.FILE_ATTRIBUTE_HIDDEN), logger))
				{
					stream.LannotoCopyTo(output, 0x14000);
				}

				
				//retrieve the vm runtime configuration files (*.vmrs for 2016)
				L("Constructor", "finding vm config - runtime file");
				string configRuntimeFilePath = backupFileList.FirstOrDefault(SourceFileTypes.IsRuntimeFile);
				if (configRuntimeFilePath == null)
				{
					L("Constructor", "could not find vm config");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_051");
				}

				L("Constructor", "extracting vm config");
				string tempConfigRuntimePath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configRuntimeFilePath));
				using (OnePassStreamV7 stream = new OnePassStreamV7(factory, logger, "config", repoProvider, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, configRuntimeFilePath, encryptionKey, false, tempMappingPath, 32))
				using (CompatibleFileStream output = new CompatibleFileStream(tempConfigRuntimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, (FileOp.FileAttrib)(FileOp.FileAttrib.FILE_ATTRIBUTE_READONLY | FileOp.FileAttrib.FILE_ATTRIBUTE_HIDDEN), logger))
				{
					stream.LannotoCopyTo(output, 0x14000);
				}

				//retrieve the vm state files (*.vmgs for 2016)
				L("Constructor", "finding vm config - state file (vmgs)");
				string configVmgsFilePath = backupFileList.FirstOrDefault(SourceFileTypes.IsVmStateFile);

				if (configVmgsFilePath == null)
				{
					L("Constructor", "Vm state file does not exist");
				}
				else
				{
					L("Constructor", "Extracting vm config -state file (vmgs)");
					string tempConfigVmgsPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configVmgsFilePath));
					using (OnePassStreamV7 stream = new OnePassStreamV7(factory, logger, "config", repoProvider, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, configVmgsFilePath, encryptionKey, false, tempMappingPath, 32))
					using (CompatibleFileStream output = new CompatibleFileStream(tempConfigVmgsPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, (FileOp.FileAttrib)(FileOp.FileAttrib.FILE_ATTRIBUTE_READONLY | FileOp.FileAttrib.FILE_ATTRIBUTE_HIDDEN), logger))
					{
						stream.LannotoCopyTo(output, 0x14000);
					}
				}

			}
			else
			{
				//retrieve the main configuration file (*.vmcx for 2016, and *.xml for 2012(R2)) 
				L("Constructor", "finding vm config");
				// The first .xml entry in the file list, matched ignoring case, is taken as the
				// configuration.
				string configFilePath = backupFileList.FirstOrDefault(x => x.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
				if (configFilePath == null)
				{
					L("Constructor", "could not find vm config");
					throw new Exception("ALTERR_INSTANTBOOT_HYPERV_051");
				}

				L("Constructor", "extracting vm config");
				tempConfigPath = Path.Combine(tempFolder.FolderPath, Path.GetFileName(configFilePath));
				using (OnePassStreamV7 stream = new OnePassStreamV7(factory, logger, "xml", repoProvider, parameters.CustomerId, clusterID, parameters.OldVmSystemGuid, parameters.VersionTime, configFilePath, encryptionKey, false, tempMappingPath, 32))
				using (CompatibleFileStream output = new CompatibleFileStream(tempConfigPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, (FileOp.FileAttrib)(FileOp.FileAttrib.FILE_ATTRIBUTE_READONLY | FileOp.FileAttrib.FILE_ATTRIBUTE_HIDDEN), logger))
				{
					stream.LannotoCopyTo(output, 0x14000);
				}
			}
			try
			{
				// A failure of PowerShell.Create maps to ALTERR_INSTANTBOOT_HYPERV_049.
				powerShell = PowerShell.Create();
			}
			catch (Exception ex)
			{
				L("Constructor", ex, "Powershell exception");
				throw new Exception("ALTERR_INSTANTBOOT_HYPERV_049", ex);
			}

			L("Constructor", "Instantiated successfully");
		}
		/// <summary>
		/// Set at the end of Dispose; later calls then return at once.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// Can be called more than once. Each PowerShell step has its own catch, so a VM that fails
		/// to turn off is still removed and the remaining resources are still released. The VM is
		/// turned off with TurnOff and removed with force and no confirmation, and only when import
		/// succeeded. It is removed before the iSCSI manager is disposed; PowerShell, each
		/// connection and finally the temp folder holding the differencing files follow.
		/// </summary>
		public void Dispose()
		{
			L("Dispose", "Disposing");
			if (disposed)
			{
				L("Dispose", "Already disposed");
				return;
			}

			try
			{
				if (vmCreated)
				{
					L("Dispose", "Powering off boot VM");
					powerShell.Commands.Clear();
					powerShell.AddCommand("Stop-VM");
					powerShell.AddParameter("confirm", false);
					powerShell.AddParameter("TurnOff");
					powerShell.Invoke(new object[] { powerShellVM });
				}
			}
			catch (Exception ex)
			{
				L("Dispose", ex, "Powershell Exception");
			}

			try
			{
				if (vmCreated)
				{
					L("Dispose", "Removing boot VM");
					powerShell.Commands.Clear();
					powerShell.AddCommand("Remove-VM");
					powerShell.AddParameter("confirm", false);
					powerShell.AddParameter("force");

					powerShell.Invoke(new object[] { powerShellVM });
				}
			}
			catch (Exception ex)
			{
				L("Dispose", ex, "Powershell Exception");
			}

			if (iSCSIManager != null)
				iSCSIManager.Dispose();

			if (powerShell != null)
			{
				L("Dispose", "Disposing of the powershell instance");
				powerShell.Dispose();
			}
			else
				L("Dispose", "Powershell instance not present");

			L("Dispose", "Disposing of disk connections");
			foreach (ISCSIDiskConnection connection in connections)
			{
				L("Dispose", "Disposing connection with filename: {0}", connection.fileName);
				connection.Dispose();
			}

			L("Dispose", "Disposing of temp folder");
			tempFolder.Dispose();

			L("Dispose", "disposal complete");
			disposed = true;
		}

		/// <summary>
		/// Returns true until StartMerge has run; after that, CleanupRestoreStreamsForRetry throws.
		/// </summary>
		public bool IsRetryable()
		{
			return !mergeStarted;
		}
	}
}
