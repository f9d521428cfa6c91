/*
 * Answers questions about Hyper-V virtual hard disk files: which parent a child disk points to,
 * creating differencing disks, mounting and dismounting images, and which byte ranges of a disk
 * hold data. Parent lookup and allocated areas come from reading the files themselves: DiscUtils
 * or VhdxUtils for parent paths, and VhdxUtils with a fallback to VhdUtils for allocated areas.
 * Creating, mounting and dismounting run Hyper-V PowerShell cmdlets, and mounting also runs a
 * diskpart script. MountVirtualDisk calls SetMountedVirtualDiskAttributes after Mount-VHD. The
 * logger field is shared instance state that only GetParentPaths assigns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Lannoto.Base;
using Lannoto.Base.Streams;
using DiscUtils.Streams;
using DiscUtils.Vhd;

using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Logging;

using Lannoto.Providers.Powershell;
using Lannoto.Contracts.Interfaces.HyperV;

namespace Lannoto.Providers.HyperV.Utilities
{
    public class VhdUtilities : IVhdUtilities
    {
        #region Private members

        /// <summary>
        /// Assigned at the start of GetParentPaths on every call, so concurrent calls on one
        /// instance share whichever logger was set last; Log dereferences it and so works only
        /// after that assignment.
        /// </summary>
        private ILogProvider logger;
        /// <summary>
        /// Forwards to the trace overload that takes an exception only when one is given.
        /// </summary>
        private void Log(MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logger.Trace(this, methodBase, message);
            }
            else
            {
                logger.Trace(this, methodBase, message, ex);
            }
        }

        #endregion

        #region Implemented methods

        /// <summary>
        /// Picks a parser by file extension and reports the parent references found. Locators that
        /// are absent stay null. The vhd/avhd branch never sets volumePath. A null path throws
        /// ArgumentNullException, and any other extension throws an Exception whose inner exception
        /// is an ArgumentException.
        /// </summary>
        public void GetParentPaths(string path, out bool hasParent, out string relativePath, 
                                   out string volumePath, out string absoluteWin32Path, 
                                   ILogProvider pLogger = null)
        {
            logger = pLogger ?? new BlankLogProvider();
            var m = MethodBase.GetCurrentMethod();
            Log(m, "Get parent paths called for: " + path);
            // The outputs are reset first, so a disk without a parent returns false and three
            // nulls.
            hasParent = false;
            relativePath = volumePath = absoluteWin32Path = null;
            if (path == null) throw new ArgumentNullException("path");
            path = path.Trim();
            // The lower-cased copy is used only for the extension test and the log line; the file
            // is still opened with the original casing.
            var ext = path.ToLowerInvariant();
            Log(m, "Modified path to: " + ext);
            // A name such as "base.vhdx" does not end with ".vhd", so the vhd test cannot catch
            // vhdx files even though it runs first.
            if (ext.EndsWith(".vhd") || ext.EndsWith(".avhd"))
            {
                Log(m, "Dealing with vhd/avhd: Opening file...");
                using (var s = new AltFileStream(path, AltFileStream.OpenMode.Read, null, null))
                {
                    Log(m, "File opened. Opening disk image file...");
                    // Ownership.None leaves the stream open when the image is disposed; the outer
                    // using closes it.
                    using (var vhd = new DiskImageFile(s, Ownership.None))
                    {
                        Log(m, "Disk image file opened.");
                        hasParent = vhd.NeedsParent;
                        Log(m, "hasParent set to: " + hasParent);
                        if (hasParent)
                        {
                            Log(m, "Looping through DynamicParentLocators");
                            // A locator starting with ".\" or "..\" counts as relative, e.g.
                            // "..\base.vhd", and any other locator counts as absolute. When
                            // several locators of one kind exist, the last one wins.
                            foreach (string locator in vhd.Information.DynamicParentLocators)
                            {
                                Log(m, "Processing: " + locator);
                                if (locator.StartsWith(".\\") || locator.StartsWith("..\\"))
                                    relativePath = locator;
                                else
                                    absoluteWin32Path = locator;
                            }
                        }
                    }
                }
                Log(m, "Done.");
            }
            else if (ext.EndsWith(".vhdx") || ext.EndsWith(".avhdx"))
            {
                Log(m, "Dealing with vhdx/avhdx");
                Exception ex;
                // A null result means failure, and ex then carries the cause, which is thrown from
                // here.
                var locs = VhdxUtils.GetVhdxParentLocators(path, out ex, logger);
                if (locs == null)
                    throw ex;
                // Any returned entry counts as a parent, even one whose key matches none of the
                // cases below.
                hasParent = locs.Count > 0;
                foreach (var loc in locs)
                {
                    switch (loc.Key)
                    {
                        case "relative_path":
                            // Empty values become null, so callers only need to test for null.
                            relativePath = string.IsNullOrEmpty(loc.Value) ? null : loc.Value;
                            break;
                        case "volume_path":
                            volumePath = string.IsNullOrEmpty(loc.Value) ? null : loc.Value;
                            break;
                        case "absolute_win32_path":
                            absoluteWin32Path = string.IsNullOrEmpty(loc.Value) ? null : loc.Value;
                            break;
                    }
                }
            }
            else
                throw new Exception("ALTERR_VHDPARENT_001", new ArgumentException("path must point to one of these file types: vhd, avhd, vhdx, avhdx", "path"));
        }


        /// <summary>
        /// Creates a differencing disk at path whose parent is parentPath (New-VHD -Differencing).
        /// Failures are reported through the return value and message, not thrown.
        /// </summary>
        public bool CreateDifferencingVirtualDisk(string path, string parentPath, out string message)
        {
            try
            {
                // The bare Differencing switch selects a differencing disk. Output is discarded,
                // and any cmdlet error reaches the catch below as an exception.
                PowershellCommandBuilder.CreateCommand("New-VHD")
                    .AddParameter("Path", path)
                    .AddParameter("ParentPath", parentPath)
                    .AddParameter("Differencing")
                    .ExecuteWithoutOutput();
                message = "Created differencing disk " + path + " with parent " + parentPath;
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is kept in the message, because the caller gets no exception.
                message = "Failed to create differencing disk " + path + " with parent " + parentPath + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the read-only attribute of the mounted disk and brings it online, through a
        /// diskpart script written to tempFolderPath and removed afterwards.
        /// </summary>
        public bool SetMountedVirtualDiskAttributes(int diskIndex, string tempFolderPath, out string message)
        {
            // A GUID in the file name gives each call its own script file, so calls sharing
            // tempFolderPath do not overwrite each other's scripts.
            string scriptPath = Path.Combine(tempFolderPath, "diskattributes_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // With noerr, diskpart carries on past an error from "online disk", for example
                // when the disk is already online.
                File.WriteAllLines(scriptPath, new[]
                {
                    "select disk " + diskIndex,
                    "attributes disk clear readonly",
                    "online disk noerr"
                });

                // /s makes diskpart run the script. The path is quoted so a temp folder with
                // spaces still works.
                var startInfo = new System.Diagnostics.ProcessStartInfo("diskpart.exe", "/s \"" + scriptPath + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    // Reading stdout to the end before WaitForExit keeps diskpart from blocking on
                    // a full output pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    message = output;
                    // Success depends only on exit code 0, and message holds the diskpart output
                    // either way.
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                message = "Failed to set attributes of disk " + diskIndex + ": " + ex.Message;
                return false;
            }
            finally
            {
                // A failure to delete the script file is swallowed, so it cannot replace the
                // result already returned.
                try
                {
                    if (File.Exists(scriptPath))
                        File.Delete(scriptPath);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Mounts the disk (Mount-VHD), makes it writable and online, and adds the drive letter of
        /// each of its partitions to driveLetters. Progress and failures go to messages.
        /// </summary>
        public bool MountVirtualDisk(string path, List<string> driveLetters, List<string> messages, string tempFolderPath)
        {
            try
            {
                // PassThru makes Mount-VHD return the mounted disk object, and its DiskNumber is
                // the index that diskpart and Get-Partition need.
                var mounted = PowershellCommandBuilder.CreateCommand("Mount-VHD")
                    .AddParameter("Path", path)
                    .AddParameter("PassThru")
                    .Execute();
                // First() throws if nothing came back, and the catch reports that as a failed
                // mount.
                int diskIndex = Convert.ToInt32(mounted.First().Properties["DiskNumber"].Value);
                messages.Add("Mounted " + path + " as disk " + diskIndex);

                // If the attributes cannot be set, the disk stays mounted and false is returned.
                if (!SetMountedVirtualDiskAttributes(diskIndex, tempFolderPath, out string attributesMessage))
                {
                    messages.Add(attributesMessage);
                    return false;
                }

                var partitions = PowershellCommandBuilder.CreateCommand("Get-Partition")
                    .AddParameter("DiskNumber", diskIndex)
                    .Execute();
                foreach (var partition in partitions)
                {
                    // A partition with no letter gives a value that trims to empty, for example a
                    // NUL character, and is skipped. A letter E is added as "E:".
                    object letter = partition.Properties["DriveLetter"]?.Value;
                    if (letter != null && letter.ToString().Trim('\0', ' ').Length > 0)
                        driveLetters.Add(letter.ToString().Trim('\0', ' ') + ":");
                }

                return true;
            }
            catch (Exception ex)
            {
                messages.Add("Failed to mount " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Dismounts the disk (Dismount-VHD). Failures go to messages.
        /// </summary>
        public bool UnmountVirtualDisk(string path, List<string> messages)
        {
            try
            {
                // Errors from the cmdlet surface as exceptions, so the return value depends on
                // whether one was thrown.
                PowershellCommandBuilder.CreateCommand("Dismount-VHD")
                    .AddParameter("Path", path)
                    .ExecuteWithoutOutput();
                messages.Add("Dismounted " + path);
                return true;
            }
            catch (Exception ex)
            {
                messages.Add("Failed to dismount " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes the request to VirtualMachineOperations with the fixed flags true and false.
        /// </summary>
        public void SetParentHardDisk(string childPath, string parentPath)
        {
            VirtualMachineOperations.SetParentVirtualHardDisk(childPath, parentPath, true, false);
        }


        /// <summary>
        /// Passes the request to VirtualMachineSettings with the flag true.
        /// </summary>
        public string GetParentHardDisk(string vhdPath)
        {
            return VirtualMachineSettings.GetParentVirtualHardDisk(vhdPath, true);
        }


        /// <summary>
        /// Tries the VHDX parser first, and if it throws for any reason, tries the VHD parser. Only
        /// a null path throws; when both parsers fail, null is returned and both failures are
        /// traced.
        /// </summary>
        public LannotoTuple<ulong, ulong>[] GetAllocatedAreas(string path, ILogProvider log = null)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            log = log ?? BlankLogProvider.Instance;
            log.Trace(MethodBase.GetCurrentMethod().Name, $"trying to get allocated areas for \"{path}\" as vhdx");
            LannotoTuple<ulong, ulong>[] res = null;
            try
            {
                res = VhdxUtils.GetAllocatedAreas(path, log);
            }
            catch (Exception vhdxEx)
            {
                log.Trace(MethodBase.GetCurrentMethod().Name, $"getting allocated areas as vhdx has failed", vhdxEx);
                log.Trace(MethodBase.GetCurrentMethod().Name, $"trying to get allocated areas for \"{path}\" as vhd");
                try
                {
                    res = VhdUtils.GetAllocatedAreas(path, log);
                }
                catch (Exception vhdEx)
                {
                    log.Trace(MethodBase.GetCurrentMethod().Name, $"getting allocated areas as vhd has failed", vhdEx);
                }
            }
            // A null result at this point means both parsers threw.
            log.Trace(MethodBase.GetCurrentMethod().Name, res == null ? $"did not manage to retrieve allocated areas for {path}" : $"successfully parsed allocated areas for \"{path}\"");
            return res;
        }

        #endregion
    }
}
