using Lannoto.Base.IO;
using static Lannoto.Base.IO.Paths;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.IO;
using System.Threading;

using static Lannoto.Base.VirtualDisks.VhdStream;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    /// <summary>
    /// Creates new, empty virtual disk files to restore disk contents into.
    /// </summary>
    internal class SharedRestoreOperations2016
    {
        /// <summary>
        /// Gets the HyperV 2016 Restore Stream
        /// Causing tail chasing, leaving this method here instead of in the hyperv common providers project - DONT CLEAN UP
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="diskSize">Size of the disk</param>
        /// <param name="blockSize"></param>
        /// <param name="sectorSize"></param>
        /// <param name="logger"></param>
        /// <param name="diskGuid"></param>
        /// <returns></returns>
        public static Stream Get2016Stream(string filePath, long diskSize, int blockSize, int sectorSize, ILogProvider logger, string diskGuid = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod().Name;
            try
            {
                // The target must not exist yet. This method never overwrites and fails with
                // ALTERR_SHAREDRESTOREOPERATIONS_009 instead.
                if (FileOp.Exists(filePath))
                {
                    throw new Exception("ALTERR_SHAREDRESTOREOPERATIONS_009|^|" + filePath);
                }

                // check that that folder exists
                var folder = Paths.GetDirectoryName(filePath);
                if (FolderOp.Exists(folder) == false)
                {
                    FolderOp.Create(folder);
                }

                logger.Trace(null, method, $"Getting vhdType");
                // Legacy .vhd targets are created fixed-size, meaning fully allocated up front.
                // All other types are created dynamic.
                var vhdType = (SourceFileTypes.IsHyperVLegacyVHD(filePath)) ? DiskSubType.Fixed : DiskSubType.Dynamic;

                logger.Trace(null, method, $"Creating VirtualDiskStream");
                // If no disk GUID is supplied, a new one is generated. A non-empty value that is
                // not a valid GUID makes the Guid constructor throw a FormatException.
                var guid = string.IsNullOrEmpty(diskGuid) ? Guid.NewGuid() : new Guid(diskGuid);
                var result = VhdStream.CreateDisk(
                    filePath,
                    null,
                    // Unknown lets the virtual disk service take the format from the extension.
                    DiskType.Unknown,
                    vhdType,
                    guid,
                    diskSize,
                    0,
                    sectorSize,
                    CancellationToken.None,
                    null);

                try
                {
                    // CreateDisk returns the new disk offline; it is reopened attached.
                    result.Dispose();
                    return new VhdStream(true, filePath, false);
                }
                catch
                {
                    // If bringing the stream online fails, the stream is disposed so the caller
                    // never receives a half-opened disk.
                    result.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger.Trace(null, method, $"Error while getting hyperv 2016 stream", ex);
                throw;
            }
            finally
            {
                // This runs in finally, so the "Opened" trace is also written when creation
                // failed.
                logger.Trace(null, method, $"VirtualDiskStream Opened");
            }
        }
    }
}
