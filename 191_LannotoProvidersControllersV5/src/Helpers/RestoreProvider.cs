/*
 * Runs checks before a restore. It picks and creates a restore folder that does not clash with an
 * existing one, verifies there is enough free space plus 5 GB of headroom, rejects restore paths
 * that lie inside the source files' folders, and checks that the backup's host operating system
 * can be restored onto the current one. Each failed check throws an Exception whose message is an
 * ALTERR_RESTOREPROVIDER code, with the sizes appended for the space check. Folder and path work
 * goes through FolderOp and Paths, and each step is traced through Log.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.ApplicationDatabase;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Providers.ControllersV5.Helpers
{
	public class RestoreProvider : IRestoreProvider
	{
		private readonly ILogProvider logProvider;

		public RestoreProvider(ILogProvider logProvider)
		{
			this.logProvider = logProvider ?? new BlankLogProvider();
		}

		/// <summary>
		/// The exception is passed to the logger only when one is given.
		/// </summary>
		protected void Log(string methodName, string message, Exception e = null)
		{
			if (e != null)
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, e);
			else
				logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
		}

		public string CheckRestoreLocation(string path, string vmName)
		{
			string restoreLocation = Paths.Combine(path, vmName);

            Log(MethodInfo.GetCurrentMethod().Name, "Checking restore location: " + path + " for VM: " + vmName);

            // A free name is created and returned directly; otherwise a numbered suffix is tried.
            if (!FolderOp.Exists(restoreLocation))
            {
                Log(MethodInfo.GetCurrentMethod().Name, "Folder does not exist, creating...");
                FolderOp.Create(restoreLocation);
                return restoreLocation;
            }

			// get the next folder name that is not already taken
			int counter = 0;
			string nextFolder;

			// The counter starts at 1 and rises until a free name is found. For example, if "VM1"
			// and "VM1 (1)" both exist, "VM1 (2)" is created and returned.
			do
			{
				nextFolder = restoreLocation + " (" + (++counter).ToString(CultureInfo.InvariantCulture) + ")";
		    } while (FolderOp.Exists(nextFolder));

			Log(MethodInfo.GetCurrentMethod().Name, "Creating folder: " + nextFolder);
            FolderOp.Create(nextFolder);

	        return nextFolder;
		}

		/// <summary>
		///	    Checks free space at restore location
		/// </summary>
		public void CheckFreeSpace(IDriveProvider driveProvider, IVssRestoreProvider vssRestoreProvider, string mainRestorePath, string vhdRestorePath, long totalSizeRequired)
		{
            string methodName = MethodInfo.GetCurrentMethod().Name;

		    Log(methodName, "Checking free space...");
			long freeSpaceAvailable = 0;

			// The headroom is added before the comparison, so a request for 10 GB needs 15 GB
			// free.
			totalSizeRequired += 5368709120; // add 5 GB as headroom

			Log(methodName, "Total space required = " + totalSizeRequired);

			// get free space at restore location
			long freeSpaceAvailable2;
			// The VSS provider is asked first for cluster or mount point space; the drive provider
			// is used only when that call returns false.
			if (vssRestoreProvider.GetClusterOrMountPointFreeSpace(vhdRestorePath, out freeSpaceAvailable2))
			{
				// A result of -1 means the space cannot be measured. Setting both values to 0
				// makes the comparison below false, so the check is skipped.
				if (freeSpaceAvailable2 != -1)
				{
					freeSpaceAvailable = freeSpaceAvailable2;
				}
				else
				{
                    Log(methodName, "Cannot calculate free space - skipping free space check...");
					totalSizeRequired = 0;
					freeSpaceAvailable = 0;
				}
			}
			else
			{
                long temp;
				freeSpaceAvailable = driveProvider.GetFreeSpace(vhdRestorePath, out temp);
			}

		    Log(methodName, "Free space available = " + freeSpaceAvailable);

			// if there isn't enough space then throw an error for insufficient space
			if (freeSpaceAvailable < totalSizeRequired)
			{
				// The units are used only for the error message. Each value is shown in the
				// largest unit it exceeds, using integer division, so 3,221,225,472 bytes shows as
				// 3GB and 1,600,000,000 bytes as 1GB.
				string freeSpaceUnit = "bytes";
				string totalSizeRequiredUnit = "bytes";

				// calculate unit
				if (freeSpaceAvailable > 1024)
				{
					freeSpaceUnit = "KB";
				}
				if (freeSpaceAvailable > 1048576)
				{
					freeSpaceUnit = "MB";
				}
				if (freeSpaceAvailable > 1073741824)
				{
					freeSpaceUnit = "GB";
				}

				// apply unit
				switch (freeSpaceUnit)
				{
					case "KB":
						freeSpaceAvailable = freeSpaceAvailable / 1024;
						break;

					case "MB":
						freeSpaceAvailable = freeSpaceAvailable / 1048576;
						break;

					case "GB":
						freeSpaceAvailable = freeSpaceAvailable / 1073741824;
						break;
				}

				// calculate unit
				if (totalSizeRequired > 1024)
				{
					totalSizeRequiredUnit = "KB";
				}
				if (totalSizeRequired > 1048576)
				{
					totalSizeRequiredUnit = "MB";
				}
				if (totalSizeRequired > 1073741824)
				{
					totalSizeRequiredUnit = "GB";
				}

				// apply unit
				switch (totalSizeRequiredUnit)
				{
					case "KB":
						totalSizeRequired = totalSizeRequired / 1024;
						break;

					case "MB":
						totalSizeRequired = totalSizeRequired / 1048576;
						break;

					case "GB":
						totalSizeRequired = totalSizeRequired / 1073741824;
						break;
				}

				freeSpaceAvailable2 = freeSpaceAvailable;
				string currentAvailableSpace = freeSpaceAvailable2 + freeSpaceUnit;
				string totalSpaceRequired = totalSizeRequired + totalSizeRequiredUnit;

				// The message gives the required space first and the available space second, each
				// as a number plus unit, e.g. ALTERR_RESTOREPROVIDER_001|^|15GB|^|3GB.
				throw new Exception("ALTERR_RESTOREPROVIDER_001|^|" + totalSpaceRequired + "|^|" + currentAvailableSpace);
			}
		}

		/// <summary>
		///	    Checks that the restore location is not a child of the original location
		/// </summary>
		public void CheckForRestoreLocationChildOfOriginalLocation(List<string> restoreFileSourcePathList, string mainRestorePath, string vhdRestorePath)
		{
            Log(MethodInfo.GetCurrentMethod().Name, "Checking if restore location is child of original location...");

			foreach (string restoreFileSourcePath in restoreFileSourcePathList)
            {
                // Each source file's directory, after AddSlash, is tested as a prefix of both
                // restore paths. string.StartsWith here uses the current culture and is
                // case-sensitive.
                string restoreFilePath = Paths.BasicPathOps.AddSlash(Paths.GetDirectoryName(restoreFileSourcePath));

			    if (mainRestorePath.StartsWith(restoreFilePath) || vhdRestorePath.StartsWith(restoreFilePath))
				{
					throw new Exception("ALTERR_RESTOREPROVIDER_002");
				}
			}
		}

		/// <summary>
		///	    Checks operating systems
		/// </summary>
		public void CheckVersionCompatibility(HostOperatingSystemType currentOperatingSystem, HostOperatingSystemType hostOperatingSystemType)
		{
			Log(MethodInfo.GetCurrentMethod().Name, "Checking compatibility of restoring from: " + hostOperatingSystemType + " to " + currentOperatingSystem);

			// When either system is Unknown, no check is made and only a trace is written.
			if (currentOperatingSystem != HostOperatingSystemType.Unknown && hostOperatingSystemType != HostOperatingSystemType.Unknown)
			{
				// lets not bother with workstations!
				if (currentOperatingSystem == HostOperatingSystemType.WindowsWorkstation7 || currentOperatingSystem == HostOperatingSystemType.WindowsWorkstation8)
				{
					// Workstation targets are rejected before the source system type is looked at.
					throw new Exception("ALTERR_RESTOREPROVIDER_403");
				}

                switch (hostOperatingSystemType)
                {
                    case HostOperatingSystemType.Windows2008R2:
                    case HostOperatingSystemType.WindowsServer2012:
                    case HostOperatingSystemType.WindowsServer2012R2:
                    case HostOperatingSystemType.WindowsServer2016:
						// This depends on the enum order: Windows server values must rank below
						// LannotoHyperV and in release order, so restoring onto an older Windows
						// version or onto an Lannoto or KVM host is rejected.
						if (currentOperatingSystem >= HostOperatingSystemType.LannotoHyperV || currentOperatingSystem < hostOperatingSystemType)
						{
							throw new Exception("ALTERR_RESTOREPROVIDER_404");
						}
						break;

                    case HostOperatingSystemType.LannotoHyperV:
                    case HostOperatingSystemType.LannotoBackupServerAppliance:
                    case HostOperatingSystemType.LannotoOffsiteAppliance:	
                    case HostOperatingSystemType.LinuxKvm:
						// Appliance and KVM backups can only be restored onto hosts at or above
						// LannotoHyperV in the enum order.
						if (currentOperatingSystem < HostOperatingSystemType.LannotoHyperV)
						{
							throw new Exception("ALTERR_RESTOREPROVIDER_405");
						}
						break;

					default:
						// Source system types outside both groups are allowed without any check.
						Log(MethodInfo.GetCurrentMethod().Name, "Ignoring host operating system of: " + hostOperatingSystemType);
						break;
				}
			}
			else
			{
				Log(MethodInfo.GetCurrentMethod().Name, "One of the operating systems is unknown. Cannot check version compatibility...");
			}
		}

		public void RefreshConnection(IDriveProvider driveProvider, string backupFolderPath)
		{
            Log(MethodInfo.GetCurrentMethod().Name, "Refreshing connection to: " + backupFolderPath);
        }
	}
}
