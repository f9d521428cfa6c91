using System;
using System.Runtime.InteropServices;

namespace Lannoto.Providers.Vss
{
    /// <summary>
    /// The VSS Cpp dll interop class.
    /// </summary>
    internal static class VssCppInterop
    {
        /// <summary>
        /// Because no CharSet is given, strings are marshaled as ANSI and the runtime binds to
        /// CreateSymbolicLinkA, so each path must be representable in the system code page. dwFlags
        /// follows the Win32 contract: 0 links a file and 1 links a directory. The bool return is
        /// marshaled as a 1-byte Win32 BOOLEAN, where false means the link was not created.
        /// </summary>
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

        /// <summary>
        /// Every import from the shadow-copy library below uses the platform default calling
        /// convention and ANSI string marshaling. Changing the CharSet here alone would pass
        /// strings in a different encoding from the other calls. Methods returning IntPtr hand back
        /// a raw native string pointer that the caller must convert itself. Methods returning bool,
        /// such as IsPathOnCluster, are read as a 4-byte BOOL.
        /// </summary>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int Initialise();

        /// <summary>
        /// Function to rotate the vssCpp log file
        /// </summary>
        /// <param name="filePath">Log file path</param> 
        /// <returns>Return code</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int RotateLogFile(string filePath);

        /// <summary>
        /// Adds a source directory path to the shadow copy set.
        /// </summary>
        /// <param name="sourcePath">Source path and patterns</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int AddSourcePath(string sourcePath);

        /// <summary>
        /// Adds a source provider for a source path being added to the snapshot set.
        /// </summary>
        /// <param name="providerId">The provider id</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int AddProviderForSourcePath(ref Guid providerId);

        /// <summary>
        /// Adds a new provider to the shadow copy set.
        /// </summary>
        /// <param name="providerId">The provider id</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int AddProvider(ref Guid providerId);

        /// <summary>
        /// Deletes a particular shadow copy.
        /// </summary>
        /// <param name="providerId">The provider id to delete</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int DeleteShadowCopy(Guid providerId);

        /// <summary>
        /// Deletes the current shadow copy set.
        /// </summary>
        /// <param name="snapshotSetId">The guid for the current shadow copy set</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int DeleteShadowCopySet(Guid snapshotSetId);
        
        /// <summary>
        /// Adds a virtual machine to the Vss operation.
        /// </summary>
        /// <param name="machineGuid">The machine's guid to add for management by the backup agent</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int AddVirtualMachine(string machineGuid);

        /// <summary>
        /// Removes a virtual machine from the Vss operation.
        /// </summary>
        /// <param name="machineGuid">The machine's guid to remove from management by the backup agent</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int RemoveVirtualMachine(string machineGuid);

		/// <summary>
        /// Adds a writer to be included in the VSS operation.
        /// </summary>
        /// <param name="writerGuid">The guid of the writer to include</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int AddIncludeWriter(ref Guid writerGuid);

        /// <summary>
        /// Checks if a given path is on a shared cluster volume.
        /// </summary>
        /// <param name="path">Path to check</param>
         /// <returns>bool - true if the path is a cluster path</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern bool IsPathOnCluster(string path);

        /// <summary>
        /// Prepares a shadow copy and gathers writers.
        /// </summary>
        /// <param name="identifier">Id to be used to match shadow copies on each cluster node</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int PrepareShadowCopy(ref Guid identifier);

        /// <summary>
        /// Creates a shadow copy snapshots
        /// </summary>
        /// <param name="backupState">None/Full/Incremental</param> 
        /// <param name="defaultProvider">Provider guid</param> 
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int MakeShadowCopy(int backupState, ref Guid defaultProvider);

        /// <summary>
        /// Cleans up fom previous shadow copy snapshots
        /// </summary>
        /// <param name="success">The success of the ops</param>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int Cleanup(bool success);

        /// <summary>
        /// Returns the source for a given position
        /// </summary>
        /// <param name="position">Index of the source to get</param>
        /// <returns>string - Source</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetSource(int position);

        /// <summary>
        /// Returns the shadow copy id for a given position
        /// </summary>
        /// <param name="position">Index of the shadow copy to get</param>
        /// <returns>Guid - ShadowCopyId</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern Guid GetSnapshotId(int position);

        /// <summary>
        /// Returns the number of vss partial faulures
        /// </summary>
        /// <returns>int - number of partial errors</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int GetPartialErrorCount();

        /// <summary>
        /// Returns the cluster root path for a given path
        /// </summary>
        /// <param name="path">path to get the cluster root for</param>
        /// <returns>string - root path</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetClusterRoot(string path);

        /// <summary>
        /// Returns the cluster volume for a given path
        /// </summary>
        /// <param name="path">path to get the cluster volume for</param>
        /// <returns>string - cluster volume</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetClusterVolume(string path);

        /// <summary>
        /// Returns volume mount point for a given path
        /// </summary>
        /// <param name="path">Path</param>
        /// <returns>string - mount path</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetVolumeMountPoint(string path);

        /// <summary>
        /// Returns volume for a given path
        /// </summary>
        /// <param name="path">Path</param>
        /// <returns>string - volume</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetVolume(string path);

        /// <summary>
        /// Returns the partial error for a given position
        /// </summary>
        /// <param name="position">Index of the partial error</param>
        /// <returns>string - partial error</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetPartialError(int position);

        /// <summary>
        /// Returns the writer metadata of the snapshot.
        /// </summary>
        /// <returns>string - XML</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetWriterMetadata();

        /// <summary>
        /// Returns the backup components document of the snapshot.
        /// </summary>
        /// <returns>string - XML</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetBackupComponentsDocument();

        /// <summary>
        /// Sets the writer metadata and backup components document.
        /// </summary>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int SetMetadata(string writerMd, string bcDoc);

        /// <summary>
        /// Restores a virtual machine element from a metadata file
        /// </summary>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int RestoreVM(int backupState);

        /// <summary>
        /// Ends the restore snapshot
        /// </summary>
        /// <returns>int - success or failure</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern int EndRestoreVM();

        /// <summary>
        /// Gets the file paths for a particular component.
        /// </summary>
        /// <param name="componentId">Component id to get file paths for</param>
        /// <returns>Filepaths for the component</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetFilePaths(string componentId);

        /// <summary>
        /// Gets the components that the vss backup components document has
        /// </summary>
        /// <returns>Components - string</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern IntPtr GetComponents();

        /// <summary>
        /// Returns the snapshot set's id.
        /// </summary>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern Guid GetSnapshotSetId();

        /// <summary>
        /// Returns the timestamp for a given index of the snapshot
        /// </summary>
        /// <param name="position">Index of the snapshot</param>
        /// <returns>Timestamp</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern Int64 GetSnapshotTimestamp(int position);
        
        /// <summary>
        /// Returns an array of volumes for this snapshotset operation
        /// </summary>
        /// <returns>Volumes</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        internal static extern string[] ListSnapshotVolumes();

        /// <summary>
        /// Returns an array of snapshot ids in a snapshot set
        /// </summary>
        /// <returns>Array of Snapshot ids</returns>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        [return: MarshalAs(UnmanagedType.SafeArray)]
        internal static extern string[] ListSnapshotIds();

        /// <summary>
        /// Starts a shadow snapshot set
        /// </summary>
        [DllImport("Lannoto.HyperV.ShadowCopy.dll")]
        internal static extern Guid StartShadowCopySet();

        /// <summary>
        /// Calculates the size of the changes on a shadow drive
        /// </summary>
        /// <param name="drive">Drive letter to calc dirty block size for</param>
        /// <param name="startSnapshotId">Start snapshot ID</param>
        /// <param name="endSnapshotId">End snapshot ID</param>
        [DllImport("libSnapshotSize.dll")]
        internal static extern ulong Calculate(string drive, string startSnapshotId, string endSnapshotId);
    }
}
