/*
 * Creates VSS trackers and file CBT providers, and reads a file's NTFS identifier from a handle it
 * opens. Tracker flags start from the host operating system and may gain debug and trace logging
 * from the VSS options read through SblStoreHelper.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using Lannoto.Common.Castle;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
using Lannoto.Providers.Snapshot.VssTracker.Data;
using Lannoto.Providers.SblStore;


namespace Lannoto.Providers.Snapshot.VssTracker.Providers
{
    public class VssTrackerProvider : IVssTrackerProvider
    {
        private readonly IProfileFolderProvider profileFolderProvider;

        private readonly IAgentEnvironmentProvider environmentProvider;

        public VssTrackerProvider(IProfileFolderProvider profileFolderProvider, IAgentEnvironmentProvider environmentProvider)
        {
            this.profileFolderProvider = profileFolderProvider;
            this.environmentProvider = environmentProvider;
        }

        public IVssTracker CreateVssTracker(Guid from, Guid to, VssTrackerBlockSize blockSize)
        {
            // WriteChecksum is set for Windows client hosts, and also when no environment provider
            // is given, since the null case defaults to WindowsClient; any other system starts
            // with no flags.
            VssTrackerFlags flags = (environmentProvider?.GetOperatingSystem() ?? Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient) == Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsClient ? VssTrackerFlags.WriteChecksum : 0;

            // Options are read only when a profile folder provider is present.
            if (profileFolderProvider != null)
            {
                // Any exception while reading the options is swallowed, so the tracker is still
                // created with the flags set so far.
                try
                {
                    // The using block disposes the options wrapper after both flags are read.
                    using (var componentAutoRelease = SblStoreHelper.GetInception().GetOptions<IVSSOptions>(true))
                    {
                        if (componentAutoRelease.Component.PelveviaDebugLogging)
                        {
                            flags |= VssTrackerFlags.DebugLogging;
                        }
                        if (componentAutoRelease.Component.PelveviaTraceLogging)
                        {
                            flags |= VssTrackerFlags.TraceLogging;
                        }
                    }
                }
                catch { }
            }

            return new VssTracker(from, to, blockSize, flags);
        }

        public IVssFileCbtProvider CreateVssFileCbtProvider(Guid vssSnapshot, byte[] volumeBitmap, VssTrackerBlockSize blockSize)
        {
            return new VssFileCbtProvider(vssSnapshot, volumeBitmap, blockSize);
        }

        public SystemFileIdentifier GetNtfsFileIdentifier(string path)
        {
            // Opens for read with read and write sharing, so a file that others have open for
            // writing can still be opened; the handle is closed when the using block ends.
            using (var fileHandle = NativeMethods.WindowsCreateFile(path, NativeMethods.EFileAccess.GenericRead, NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write, IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (fileHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"error while opening file {path}");
                }

                return NativeMethods.GetFileIdentifier(fileHandle);
            }
        }
    }
}
