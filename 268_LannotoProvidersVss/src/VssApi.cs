/*
 * Exposes a native shadow-copy library to managed code through static wrappers that convert
 * arguments and results. String GUIDs become Guid structs, the backup-type enum becomes an int,
 * ANSI string pointers become managed strings, file times become DateTime, and "^^"-separated
 * lists become List<string>. VssApi is the managed surface and forwards to the P/Invoke
 * declarations in VssCppInterop. The native side keeps state between calls: the Add* methods
 * register paths, providers, writers and machines, and the position-indexed getters read values
 * back from it. Most wrappers return the native int status unchanged. CreateSymbolicLink instead
 * turns a false result into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Lannoto.Base.Drives;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Vss
{
    /// <summary>
    /// Most members are thin forwards to VssCppInterop that add only type conversion.
    /// IsPathOnMountPoint, GetFilePaths, GetComponents, CompileFileList and GetVolumeSnapshotCount
    /// add their own logic on top of the native results.
    /// </summary>
    static class VssApi
    {
        /// <summary>
        /// MakeShadow and RestoreVm pass these members to native code as ints in declaration order,
        /// so VSS_BT_UNDEFINED is 0, VSS_BT_FULL is 1 and VSS_BT_OTHER is 6. Reordering or
        /// inserting members changes the values the native side receives.
        /// </summary>
        public enum VssBackupType
        {
            VSS_BT_UNDEFINED,
            VSS_BT_FULL,
            VSS_BT_INCREMENTAL,
            VSS_BT_DIFFERENTIAL,
            VSS_BT_LOG,
            VSS_BT_COPY,
            VSS_BT_OTHER
        };

        public static int Initialise()
        {
            // The native status code is returned as-is; callers must interpret it.
            return VssCppInterop.Initialise();
        }

        public static int RotateLogFile(string logFile)
        {
            return VssCppInterop.RotateLogFile(logFile);
        }

        public static int AddSourcePath(string sourcePath)
        {
            return VssCppInterop.AddSourcePath(sourcePath);
        }

        public static int AddProviderForSourcePath(string passProviderId)
        {
            // new Guid(string) throws FormatException on malformed text and ArgumentNullException
            // on null, before any native call is made. The parsed Guid is passed by ref, so the
            // native side receives a pointer to the 16-byte struct.
            var providerId = new Guid(passProviderId);
            return VssCppInterop.AddProviderForSourcePath(ref providerId);
        }

        public static int AddProvider(string passProviderId)
        {
            var providerId = new Guid(passProviderId);
            return VssCppInterop.AddProvider(ref providerId);
        }

        public static int DeleteShadowCopy(Guid snapshotIdentifier)
        {
            // Unlike the Add* methods, the Guid is passed by value here and needs no string
            // parsing.
            return VssCppInterop.DeleteShadowCopy(snapshotIdentifier);
        }

        public static int DeleteShadowCopySet(Guid snapshotSetIdentifier)
        {
            return VssCppInterop.DeleteShadowCopySet(snapshotSetIdentifier);
        }

        public static int AddIncludeWriter(string passWriterId)
        {
            var writerId = new Guid(passWriterId);
            return VssCppInterop.AddIncludeWriter(ref writerId);
        }

        public static int AddVirtualMachine(string machineGuid)
        {
            // The machine identifier stays a string and is marshalled as ANSI text, not parsed
            // into a Guid as the provider and writer IDs are.
            return VssCppInterop.AddVirtualMachine(machineGuid);
        }

        public static int RemoveVirtualMachine(string machineGuid)
        {
            return VssCppInterop.RemoveVirtualMachine(machineGuid);
        }

        public static bool IsPathOnCluster(string path)
        {
            // The native result is a one-byte bool; see the I1 return attribute on the
            // declaration.
            return VssCppInterop.IsPathOnCluster(path);
        }

        public static int PrepareShadow(string guid)
        {
            var id = new Guid(guid);
            return VssCppInterop.PrepareShadowCopy(ref id);
        }

        public static int MakeShadow(VssBackupType backupState, Guid defaultProvider)
        {
            // The enum is cast to its int value. defaultProvider is passed by ref, but only this
            // method's copy of the parameter is exposed, so any native write never reaches the
            // caller's variable.
            return VssCppInterop.MakeShadowCopy((int) backupState, ref defaultProvider);
        }

        public static int Cleanup(bool success)
        {
            return VssCppInterop.Cleanup(success);
        }

        public static string GetSource(int position)
        {
            // PtrToStringAnsi returns null for a zero pointer, and that null is passed through
            // unchanged. Otherwise a result that does not end in a backslash is cut back to its
            // last backslash, inclusive. For example, "C:\data\file.txt" becomes "C:\data\", while
            // "C:\data\" is kept. A string with no backslash becomes "", because LastIndexOf gives
            // -1 and Substring(0, 0) follows.
            var result = Marshal.PtrToStringAnsi(VssCppInterop.GetSource(position));
            if (result != null && !result.EndsWith(@"\"))
            {
                result = result.Substring(0, result.LastIndexOf('\\') + 1);
            }
            return result;
        }

        public static Guid GetSnapshotId(int position)
        {
            return VssCppInterop.GetSnapshotId(position);
        }

        public static int GetPartialErrorCount()
        {
            return VssCppInterop.GetPartialErrorCount();
        }

        public static string GetPartialError(int position)
        {
            // The position is passed straight to native code; GetPartialErrorCount supplies the
            // count to iterate over.
            return Marshal.PtrToStringAnsi(VssCppInterop.GetPartialError(position));
        }

        public static string GetClusterRoot(string path)
        {
            return Marshal.PtrToStringAnsi(VssCppInterop.GetClusterRoot(path));
        }

        public static string GetClusterVolume(string path)
        {
            return Marshal.PtrToStringAnsi(VssCppInterop.GetClusterVolume(path));
        }

        public static string GetVolumeMountPoint(string path)
        {
            return Marshal.PtrToStringAnsi(VssCppInterop.GetVolumeMountPoint(path));
        }

        public static string GetVolume(string path)
        {
            return Marshal.PtrToStringAnsi(VssCppInterop.GetVolume(path)); // Returns the GUID Named volume
        }

        public static bool IsPathOnMountPoint(string path)
        {
            // UNC paths are rejected here without calling into native code.
            if (path.StartsWith("\\\\"))
                return false;
            
            // For example, "C:\" has length 3 and gives false, while a mount point such as
            // "C:\Mounts\Data\" gives true.
            if (GetVolumeMountPoint(path).Length <= 3) // Returns at least the Drive letter followed by ":\"
                return false;

            return true;
        }

        public static string GetWriterMetadata()
        {
            // GetWriterMetadata and GetBackupComponentsDocument return ANSI text, and SetMetadata
            // sends its two strings as LPStr. Characters outside the system ANSI code page do not
            // survive the conversion in either direction.
            return Marshal.PtrToStringAnsi(VssCppInterop.GetWriterMetadata());
        }

        public static string GetBackupComponentsDocument()
        {
            return Marshal.PtrToStringAnsi(VssCppInterop.GetBackupComponentsDocument());
        }

        public static int SetMetadata(string writerMd, string bcDoc)
        {
            return VssCppInterop.SetMetadata(writerMd, bcDoc);
        }

        public static int RestoreVm(VssBackupType backupState)
        {
            // The enum is converted with the same int mapping as MakeShadow.
            return VssCppInterop.RestoreVM((int)backupState);
        }

        public static int EndRestoreVm()
        {
            return VssCppInterop.EndRestoreVM();
        }

        public static List<string> GetFilePaths(string componentId)
        {
            var filePaths = new List<string>();
            // Native code returns all paths as one string separated by "^^", and empty entries are
            // dropped. Every doubled backslash is collapsed to one. An entry that starts with two
            // backslashes has that prefix collapsed too, so one backslash is prepended to restore
            // it. For example, "\\srv\\share" becomes "\\srv\share". A null native result yields
            // an empty list, not null.
            var paths = Marshal.PtrToStringAnsi(VssCppInterop.GetFilePaths(componentId));
            var splitter = new[] { "^^" };
            if (paths != null)
            {
                var splitPaths = paths.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                foreach (var splitPath in splitPaths)
                {
                    if (splitPath.StartsWith(@"\\"))
                    {
                        filePaths.Add(@"\" + splitPath.Replace(@"\\", @"\"));
                    }
                    else
                    {
                        filePaths.Add(splitPath.Replace(@"\\", @"\"));
                    }
                }
            }
            return filePaths;
        }

        public static List<string> GetComponents()
        {
            var components = new List<string>();
            // Parsed with the same "^^" splitting and backslash handling as GetFilePaths.
            var paths = Marshal.PtrToStringAnsi(VssCppInterop.GetComponents());
            var splitter = new[] { "^^" };
            if (paths != null)
            {
                var splitComps = paths.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                foreach (var splitComp in splitComps)
                {
                    if (splitComp.StartsWith(@"\\"))
                    {
                        components.Add(@"\" + splitComp.Replace(@"\\", @"\"));
                    }
                    else
                    {
                        components.Add(splitComp.Replace(@"\\", @"\"));
                    }
                }
            }
            return components;
        }

        // since AddIncludeWriter is used as an include and not exclude we get all the paths that will be
        // included in the shadow copy.  this includes the *.vsv and *.bin files which are seemingly not
        // included from the C++ code.
        public static List<string> CompileFileList(string componentId, ILogProvider logger)
        {
            var method = MethodBase.GetCurrentMethod().Name;
            // The traced count is taken before wildcard entries are expanded or removed.
            var filePathsAll = GetFilePaths(componentId);
            logger.Trace(method, "Retrieved " + filePathsAll.Count + " files");
            var filePathsSpecials = new List<string>();
            var specialsParents = new List<string>();
            // Entries ending in "\*" name a directory. For each one, the method checks for a .bin
            // and a .vsv file whose name repeats the directory's last segment, inside that
            // directory. For "D:\VMs\abc\*" it tests "D:\VMs\abc\abc.bin" and
            // "D:\VMs\abc\abc.vsv", and only files that exist are collected.
            foreach (var compressedPath in filePathsAll.Where(s => s.EndsWith(@"\*")))
            {
                specialsParents.Add(compressedPath);
                // D:\Virtual Machines Azure\1B77AD5F-CC9B-4D40-A4A4-E1F2B83E118E.vmcx\*
                var uncompressedPath = compressedPath.Replace(@"\*", "");
                // D:\Virtual Machines Azure\1B77AD5F-CC9B-4D40-A4A4-E1F2B83E118E.vmcx
                var folder = uncompressedPath.Substring((uncompressedPath.LastIndexOf(@"\", StringComparison.Ordinal)+1));
                // 1B77AD5F-CC9B-4D40-A4A4-E1F2B83E118E.vmcx
                uncompressedPath = uncompressedPath + @"\" + folder;
                // D:\Virtual Machines Azure\1B77AD5F-CC9B-4D40-A4A4-E1F2B83E118E.vmcx\1B77AD5F-CC9B-4D40-A4A4-E1F2B83E118E.vmcx
                if (FileOp.Exists(uncompressedPath + ".bin"))
                {
                    filePathsSpecials.Add(uncompressedPath + ".bin");
                }
                if (FileOp.Exists(uncompressedPath + ".vsv"))
                {
                    filePathsSpecials.Add(uncompressedPath + ".vsv");
                }
            }
            // The extra files are gathered in a separate list and added only after the loop. Where
            // enumerates filePathsAll lazily, so adding to it inside the loop would throw
            // InvalidOperationException.
            filePathsAll.AddRange(filePathsSpecials);
            
            // Each wildcard entry is removed whether or not a .bin or .vsv file was found for it.
            // List.Remove removes one occurrence per call, and a duplicated wildcard entry is also
            // listed twice in specialsParents, so all copies go.
            foreach (var specialsParent in specialsParents)
            {
                filePathsAll.Remove(specialsParent);
            }
            return filePathsAll;
        }

        public static void CreateSymbolicLink(string linkName, string targetFile)
        {
            // Flags are always 0 here. A false native result is turned into a plain Exception that
            // names both paths.
            var retVal = VssCppInterop.CreateSymbolicLink(linkName, targetFile, 0);
            if (!retVal)
            {
                throw new Exception("Cannot create link between " + linkName + " and " + targetFile);
            }
        }

        public static Guid GetSnapshotSetId()
        {
            return VssCppInterop.GetSnapshotSetId();
        }

        public static DateTime GetSnapshotTimestamp(int position)
        {
            var timestamp = VssCppInterop.GetSnapshotTimestamp(position);
            // The native value is a Windows file time in 100-nanosecond ticks, read as UTC.
            // Negative or out-of-range values make FromFileTimeUtc throw
            // ArgumentOutOfRangeException.
            return DateTime.FromFileTimeUtc(timestamp);
        }

        public static Dictionary<string, int> GetVolumeSnapshotCount()
        {
            var result = new Dictionary<string, int>();
            var localVolumeGuidDriveLetters = LocalDrives.GetVolumeDriveLetterMapping(true);
            var csvVolumeGuidDriveLetters = CsvUtil.GetCsvVolumeDriveLetterMapping(true);
            // Starts from the local volume-to-letter map, or from an empty case-insensitive map
            // when that is null. CSV entries are added only for keys not already present, so a
            // local mapping wins when both sources contain the same volume.
            var allVolumeGuidDriveLetters = localVolumeGuidDriveLetters ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (csvVolumeGuidDriveLetters != null && csvVolumeGuidDriveLetters.Any())
            {
                foreach (var volumeGuidDriveLetter in csvVolumeGuidDriveLetters)
                {
                    if (!allVolumeGuidDriveLetters.ContainsKey(volumeGuidDriveLetter.Key))
                    {
                        allVolumeGuidDriveLetters.Add(volumeGuidDriveLetter.Key, volumeGuidDriveLetter.Value);
                    }
                }
            }
            // With no known volumes, the method returns an empty dictionary and never calls into
            // native code.
            if (allVolumeGuidDriveLetters.Any())
            {
                string[] snapshotVolumes;
                try
                {
                    // Any exception from the native listing or its SafeArray marshalling is
                    // swallowed and yields an empty result.
                    snapshotVolumes = VssCppInterop.ListSnapshotVolumes();
                }
                catch
                {
                    return result;
                }
                if (snapshotVolumes != null)
                {
                    if (snapshotVolumes.Any())
                    {
                        foreach (var volume in snapshotVolumes)
                        {
                            string mappedLetter;
                            // Counts snapshots per mapped drive letter, and volumes missing from
                            // the map are ignored. For example, the list [A, A, B], where A maps
                            // to "C" and B is unmapped, gives {"C": 2}. Lookups use the merged
                            // dictionary's key comparer.
                            if (allVolumeGuidDriveLetters.TryGetValue(volume, out mappedLetter))
                            {
                                if (result.ContainsKey(mappedLetter))
                                {
                                    result[mappedLetter] = result[mappedLetter] + 1;
                                }
                                else
                                {
                                    result.Add(mappedLetter, 1);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static List<Guid> ListSnapshotIds()
        {
            // Each returned string is parsed with new Guid, so one malformed ID makes the whole
            // call throw FormatException.
            return VssCppInterop.ListSnapshotIds().Select(snapshotId => new Guid(snapshotId)).ToList();
        }

        public static Guid StartShadowCopySet()
        {
            return VssCppInterop.StartShadowCopySet();
        }
    }

    /// <summary>
    /// P/Invoke declarations; all but the last four declare Cdecl, and those four use the
    /// platform default convention.
    /// </summary>
    static class VssCppInterop
    {
        /// <summary>
        /// Strings marked LPStr are converted to ANSI for the call. Exports that return IntPtr are
        /// read back in VssApi with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialise();

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RotateLogFile([MarshalAs(UnmanagedType.LPStr)] string logFile);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddSourcePath([MarshalAs(UnmanagedType.LPStr)] string sourcePath);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddProviderForSourcePath(ref Guid providerId);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddProvider(ref Guid providerId);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteShadowCopy(Guid snapshotIdentifier);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteShadowCopySet(Guid snapshotSetIdentifier);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddIncludeWriter(ref Guid writerId);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddVirtualMachine([MarshalAs(UnmanagedType.LPStr)] string machineGuid);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RemoveVirtualMachine([MarshalAs(UnmanagedType.LPStr)] string machineGuid);

        /// <summary>
        /// I1 makes the return a one-byte bool. Without it, .NET would read a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsPathOnCluster([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrepareShadowCopy(ref Guid id);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int MakeShadowCopy(int backupState, ref Guid defaultProvider);

        /// <summary>
        /// This bool argument has no MarshalAs attribute, so it is sent with the default four-byte
        /// BOOL marshalling.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Cleanup(bool success);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetSource(int position);

        /// <summary>
        /// The Guid is returned by value rather than through a ref parameter as in the Add*
        /// declarations.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Guid GetSnapshotId(int position);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetPartialErrorCount();

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetPartialError(int position);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetClusterRoot([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetClusterVolume([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetVolumeMountPoint([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetVolume([MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetWriterMetadata();

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetBackupComponentsDocument();

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetMetadata([MarshalAs(UnmanagedType.LPStr)] string writerMd, 
            [MarshalAs(UnmanagedType.LPStr)] string bcDoc);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RestoreVM(int backupState);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int EndRestoreVM();

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetFilePaths([MarshalAs(UnmanagedType.LPStr)] string componentId);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetComponents();

        /// <summary>
        /// Like IsPathOnCluster, the result is a one-byte bool. VssApi.CreateSymbolicLink always
        /// passes 0 for flags.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CreateSymbolicLink([MarshalAs(UnmanagedType.LPStr)] string linkName,
            [MarshalAs(UnmanagedType.LPStr)] string targetFile, int flags);

        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Guid GetSnapshotSetId();

        /// <summary>
        /// The raw file time that VssApi.GetSnapshotTimestamp converts with
        /// DateTime.FromFileTimeUtc.
        /// </summary>
        [DllImport("altagent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long GetSnapshotTimestamp(int position);

        /// <summary>
        /// The SafeArray return is marshalled to a managed string[]. VssApi.GetVolumeSnapshotCount
        /// matches these strings against volume keys, and VssApi.ListSnapshotIds parses them as
        /// Guids.
        /// </summary>
        [DllImport("altagent.dll")]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        public static extern string[] ListSnapshotVolumes();

        [DllImport("altagent.dll")]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        public static extern string[] ListSnapshotIds();

        [DllImport("altagent.dll")]
        public static extern Guid StartShadowCopySet();

        /// <summary>
        /// Size of the changes on a shadow drive between two snapshots (endSnapshotId null: up to now).
        /// </summary>
        [DllImport("libSnapshotSize.dll")]
        public static extern ulong Calculate(string drive, string startSnapshotId, string endSnapshotId);
    }

}
