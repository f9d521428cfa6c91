using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lannoto.WindowsAgent.Providers.Vss
{
    /// <summary>
    /// Thin managed wrappers over VssCppInterop.dll. Almost every call returns a native status
    /// code, where 0 means success. Callers must check these codes, because nothing here throws on
    /// a failed status.
    /// </summary>
    internal static class VssNetApi
    {
        /// <summary>
        /// A class to manage Snapshots
        /// </summary>
        public static class SnapshotManagement
        {
            #region "Methods"

            /// <summary>
            /// Gets the Snapshot ID
            /// </summary>
            /// <param name="position">The position.</param>
            /// <returns></returns>
            public static System.Guid GetSnapshotId(int position)
            {
                return VssCppInterop.GetSnapshotId(position);
            }

            /// <summary>
            /// Deletes the shadow copy.
            /// </summary>
            /// <param name="snapshotIdentifier">The snapshot identifier.</param>
            /// <returns></returns>
            public static int DeleteShadowCopy(System.Guid snapshotIdentifier)
            {
                return VssCppInterop.DeleteShadowCopy(snapshotIdentifier);
            }

            /// <summary>
            /// Deletes the shadow copy set.
            /// </summary>
            /// <param name="snapshotSetIdentifier">The snapshot set identifier.</param>
            /// <returns></returns>
            public static int DeleteShadowCopySet(System.Guid snapshotSetIdentifier)
            {
                return VssCppInterop.DeleteShadowCopySet(snapshotSetIdentifier);
            }

            /// <summary>
            /// Gets the snapshot set id.
            /// </summary>
            /// <returns></returns>
            public static System.Guid GetSnapshotSetId()
            {
                return VssCppInterop.GetSnapshotSetId();
            }

            /// <summary>
            /// Gets the Snapshot Timestamp.
            /// </summary>
            /// <param name="position">The position.</param>
            /// <returns></returns>
            public static DateTime GetSnapshotTimestamp(int position)
            {
                // The native value is a Windows FILETIME, converted here as UTC.
                return DateTime.FromFileTimeUtc(VssCppInterop.GetSnapshotTimestamp(position));
            }

            /// <summary>
            /// List the existing Shadow Copies.
            /// </summary>
            /// <returns></returns>
            public static List<System.Guid> ListSnapshotIds()
            {
                // Let us now retrieve the snapshotIds.
                return VssCppInterop.ListSnapshotIds().Select(snapshotId => new System.Guid(snapshotId)).ToList();
            }

            #endregion
        }

        /// <summary>
        /// A class introduced to encapsulate the Utility methods.
        /// </summary>
        public static class Utilities
        {
            #region Cluster methods

            /// <summary>
            /// Determine if the given path resides on a cluster volume
            /// </summary>
            /// <param name="path">Path to check</param>
            /// <returns>True, if the path resides on a cluster volume, False otherwise</returns>
            public static bool IsPathOnCluster(String path)
            {
                return VssCppInterop.IsPathOnCluster(path);
            }

            /// <summary>
            /// Retrieves the mount point of the cluster to which the volume corresponds
            /// </summary>
            /// <param name="path">Path to use</param>
            /// <returns>String containing the cluster root location</returns>
            public static String GetClusterRoot(String path)
            {
                // These ANSI string results come from native memory that is not freed here. They
                // are only copied into managed strings.
                return Marshal.PtrToStringAnsi(VssCppInterop.GetClusterRoot(path));
            }

            /// <summary>
            /// Retrieve the cluster volume to which it corresponds
            /// </summary>
            /// <param name="path">Path to check</param>
            /// <returns>Name of the cluster volume on which path resides</returns>
            public static String GetClusterVolume(String path)
            {
                return Marshal.PtrToStringAnsi(VssCppInterop.GetClusterVolume(path));
            }
            #endregion

            #region Mount point methods

            /// <summary>
            /// Get volume mount point
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            public static String GetVolumeMountPoint(string path)
            {
                return Marshal.PtrToStringAnsi(VssCppInterop.GetVolumeMountPoint(path));
            }

            /// <summary>
            /// Get the volume of a path
            /// </summary>
            /// <param name="path"></param>
            /// <returns></returns>
            public static String GetVolume(string path)
            {
                return Marshal.PtrToStringAnsi(VssCppInterop.GetVolume(path));
            }

            /// <summary>
            /// Determines if the specified path is on a mount point.
            /// </summary>
            /// <param name="path">The path.</param>
            /// <returns>
            /// True if the specified path is on a mount point.; otherwise, false.
            /// </returns>
            public static bool IsPathOnMountPoint(String path)
            {
                // Network shares have no mounts
                if (path.StartsWith("\\\\"))
                    return false;

                // A mount point longer than 3 characters means something deeper than a drive root.
                // For example, "C:\" has length 3 and gives false, while "C:\Mount\" gives true. A
                // null mount point throws.
                if (GetVolumeMountPoint(path).Length > 3)
                    return true;

                return false;
            }
            #endregion
        }


        /// <summary>
        /// A class to maintain the native calls to requesters.
        /// </summary>
        public static class Process
        {
            #region "Methods"

            /// <summary>
            /// Prepares the Shadow Copy for creation.
            /// </summary>
            /// <returns></returns>
            /// <param name="guid">The guid of the excepted provider.</param>
            public static int PrepareShadow(string guid)
            {
                // The string must be a valid GUID. It names a writer to leave out, not a provider.
                var excludeWriter = new System.Guid(guid);
                return VssCppInterop.PrepareShadowCopy(ref excludeWriter);
            }

            /// <summary>
            /// Starts the Volume Shadow Copy Set
            /// </summary>
            /// <returns></returns>
            public static System.Guid StartShadowCopySet()
            {
                return VssCppInterop.StartShadowCopySet();
            }

            /// <summary>
            /// Makes the Shadow Copy
            /// </summary>
            /// <param name="backupState">A VssBackupType flag indicating the type of this Backup.</param>
            /// <param name="defaultProvider">The guid of the shadow copy provider</param>
            /// <returns></returns>
            public static int MakeShadow(VssBackupType backupState, System.Guid defaultProvider)
            {
                return VssCppInterop.MakeShadowCopy((int)backupState, ref defaultProvider);
            }
            /// <summary>
            /// Releases the VSS resources.
            /// </summary>
            /// <param name="success">if set to <c>true</c> [success].</param>
            /// <returns></returns>
            public static int Cleanup(bool success)
            {
                return VssCppInterop.Cleanup(success);
            }

            /// <summary>
            /// Gets the source shadow copy from which to shadow.
            /// </summary>
            /// <param name="position">The position in the list.</param>
            /// <returns>String containing the Source</returns>
            public static string GetSource(int position)
            {
                // A source that does not end in a backslash is cut back to its parent folder,
                // including the backslash. For example, "C:\data\file" becomes "C:\data\". A
                // source with no backslash at all becomes an empty string.
                string ret = Marshal.PtrToStringAnsi(VssCppInterop.GetSource(position));

                if (ret != null && !ret.EndsWith(@"\"))
                {
                    ret = ret.Substring(0, ret.LastIndexOf('\\') + 1);
                }

                return ret;
            }

            /// <summary>
            /// Restores the Virtual Machine snapshot.
            /// </summary>
            /// <returns></returns>
            public static int RestoreVm(VssBackupType backupState)
            {
                return VssCppInterop.RestoreVM((int)backupState);
            }

            /// <summary>
            /// Ends the Restoration.
            /// </summary>
            /// <returns></returns>
            public static int EndRestoreVm()
            {
                return VssCppInterop.EndRestoreVM();
            }
            #endregion
        }

        /// <summary>
        /// A class to manage the top-level VSS functionality
        /// </summary>
        public static class Session
        {
            /// <summary>
            /// Initialises the VSS environment.
            /// </summary>
            /// <returns></returns>
            public static int Initialise()
            {
                return VssCppInterop.Initialise();
            }

            /// <summary>
            /// Configures the log file
            /// </summary>
            /// <param name="filePath">Path of the log file</param>
            public static int RotateLogFile(string filePath)
            {
                return VssCppInterop.RotateLogFile(filePath);
            }

            /// <summary>
            /// Adds the source path to be shadowed.
            /// </summary>
            /// <param name="sourcePath">The volume source path.</param>
            /// <returns></returns>
            public static int AddSourcePath(string sourcePath)
            {
                return VssCppInterop.AddSourcePath(sourcePath);
            }

            /// <summary>
            /// Adds the specified provider to a list of providers that must only be included in a snapshot if they are being used for shadowing
            /// the source paths that have been added to the session - otherwise they are excluded from the snapshot
            /// </summary>
            /// <param name="passProviderId">The guid of the required provider</param>
            /// <returns></returns>
            public static int AddProviderForSourcePath(String passProviderId)
            {
                // Each of these methods throws a FormatException if the id is not a GUID, before
                // any native call is made.
                var providerId = new System.Guid(passProviderId);
                return VssCppInterop.AddProviderForSourcePath(ref providerId);
            }

            /// <summary>
            /// Adds the specified provider to the list of providers for the shadow copy.
            /// </summary>
            /// <param name="passProviderId">The guid of the provider.</param>
            /// <returns></returns>
            public static int AddProvider(String passProviderId)
            {
                var providerId = new System.Guid(passProviderId);
                return VssCppInterop.AddProvider(ref providerId);
            }

            /// <summary>
            /// Adds the include writer.
            /// </summary>
            /// <param name="passWriterId">The writer identifier.</param>
            /// <returns></returns>
            public static int AddIncludeWriter(String passWriterId)
            {
                var writerId = new System.Guid(passWriterId);
                return VssCppInterop.AddIncludeWriter(ref writerId);
            }

            /// <summary>
            /// Releases all VSS related resources.
            /// </summary>
            /// <param name="success">
            /// A boolean flag indicating whether the shadow copy process succeeded.
            /// </param>
            /// <returns></returns>
            public static int Cleanup(bool success)
            {
                // Pass true only after the shadow copies were made. The same native Cleanup is
                // also exposed as Process.Cleanup.
                return VssCppInterop.Cleanup(success);
            }
        }

        /// <summary>
        /// The VSS Backup Type flags.
        /// </summary>
        public enum VssBackupType
        {
            /// <summary>
            /// Unspecified
            /// </summary>
            VSS_BT_UNDEFINED = 0,
            /// <summary>
            /// Full 
            /// </summary>
            VSS_BT_FULL = 1,
            /// <summary>
            /// Incremental
            /// </summary>
            VSS_BT_INCREMENTAL = 2,
            /// <summary>
            /// Differential
            /// </summary>
            VSS_BT_DIFFERENTIAL = 3,
            /// <summary>
            /// Log
            /// </summary>
            VSS_BT_LOG = 4,
            /// <summary>
            /// Copy
            /// </summary>
            VSS_BT_COPY = 5,
            /// <summary>
            /// Other
            /// </summary>
            VSS_BT_OTHER = 6
        }

        /// <summary>
        /// Maintains the native interop calls.
        /// </summary>
        internal static class VssCppInterop
        {
            #region Process Management
            /// <summary>
            /// Configures the log file
            /// </summary>
            /// <param name="filePath">Path to log file</param>
            [DllImport("VssCppInterop.dll", EntryPoint = "RotateLogFile")]
            public static extern int RotateLogFile(string filePath);

            /// <summary>
            /// Prepares VSS requestor / writers
            /// </summary>
            /// <param name="passExcludeWriter">ID of the VSS writer to be ignored</param>
            [DllImport("VssCppInterop.dll", EntryPoint = "PrepareShadowCopy")]
            public static extern int PrepareShadowCopy(ref System.Guid passExcludeWriter);

            /// <summary>
            /// Adds a VSS pass provider
            /// </summary>
            /// <param name="passProviderId">ID of the provider to be added</param>
            [DllImport("VssCppInterop.dll", EntryPoint = "AddProvider")]
            public static extern int AddProvider(ref System.Guid passProviderId);

            /// <summary>
            /// Adds a provider for the source paths
            /// </summary>
            /// <param name="passProviderId">ID of the provider to be added</param>
            [DllImport("VssCppInterop.dll", EntryPoint = "AddProviderForSourcePath")]
            public static extern int AddProviderForSourcePath(ref System.Guid passProviderId);

            /// <summary>
            /// Each of these methods returns a native status code, where 0 means success.
            /// </summary>
            [DllImport("VssCppInterop.dll", EntryPoint = "AddIncludeWriter")]
            public static extern int AddIncludeWriter(ref System.Guid passWriterId);

            [DllImport("VssCppInterop.dll", EntryPoint = "AddSourcePath")]
            public static extern int AddSourcePath(string pPath);

            [DllImport("VssCppInterop.dll", EntryPoint = "StartShadowCopySet")]
            public static extern System.Guid StartShadowCopySet();

            [DllImport("VssCppInterop.dll", EntryPoint = "MakeShadowCopy")]
            public static extern int MakeShadowCopy(int passBackupType, ref System.Guid passDefaultProvider);

            [DllImport("VssCppInterop.dll", EntryPoint = "Cleanup")]
            public static extern int Cleanup(bool success);
            #endregion

            #region Initialisation Methods

            [DllImport("VssCppInterop.dll", EntryPoint = "Initialise")]
            public static extern int Initialise();
            #endregion

            #region Helper methods
            [DllImport("VssCppInterop.dll", EntryPoint = "IsPathOnCluster")]
            public static extern bool IsPathOnCluster(string path);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetClusterRoot")]
            public static extern IntPtr GetClusterRoot(string path);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetClusterVolume")]
            public static extern IntPtr GetClusterVolume(string path);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetVolumeMountPoint")]
            public static extern IntPtr GetVolumeMountPoint(string path);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetVolume")]
            public static extern IntPtr GetVolume(string path);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetSnapshotId")]
            public static extern System.Guid GetSnapshotId(int pos);

            [DllImport("VssCppInterop.dll", EntryPoint = "DeleteShadowCopy")]
            public static extern int DeleteShadowCopy(System.Guid passGuid);

            [DllImport("VssCppInterop.dll", EntryPoint = "DeleteShadowCopySet")]
            public static extern int DeleteShadowCopySet(System.Guid passGuid);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetSnapshotSetId")]
            public static extern System.Guid GetSnapshotSetId();

            [DllImport("VssCppInterop.dll", EntryPoint = "GetSnapshotTimestamp")]
            public static extern long GetSnapshotTimestamp(int position);

            [DllImport("VssCppInterop.dll", EntryPoint = "GetSource")]
            public static extern IntPtr GetSource(int position);

            /// <summary>
            /// Returns the snapshot ids as a SAFEARRAY of strings.
            /// </summary>
            [DllImport("VssCppInterop.dll", EntryPoint = "ListSnapshotIds")]
            [return: MarshalAs(UnmanagedType.SafeArray)]
            public static extern string[] ListSnapshotIds();
            #endregion

            #region VM Methods
            /// <summary>
            /// Restores the Virtual Machine snapshot.
            /// </summary>
            /// <param name="passBackupType">Type of the pass backup.</param>
            /// <returns></returns>
            [DllImport("VssCppInterop.dll", EntryPoint = "RestoreVM")]
            public static extern int RestoreVM(int passBackupType);

            /// <summary>
            /// Ends the Restoration.
            /// </summary>
            /// <returns></returns>
            [DllImport("VssCppInterop.dll", EntryPoint = "EndRestoreVM")]
            public static extern int EndRestoreVM();
            #endregion
        }
    }
}
