/*
 * Opens the chain replica's existing files for writing in place: virtual disks as VHD or VHDX
 * streams, and other files as plain read-write streams. Both report writeZeros as true to the base
 * writer. Each one clears the read-only attribute first and puts it back if opening fails.
 */
using Lannoto.Base.Streams;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Providers.Target.Base;
using System;
using System.IO;

namespace Lannoto.Providers.Replication.Providers.Target.Chain
{
    internal class ReplicationTargetWriter : Base.ReplicationTargetWriter
    {
        internal ReplicationTargetWriter(DateTime version, ReplicationRepositoryProvider repo, ILogProvider logger, ReplicationFileDescriptor[] fileDescriptors) : base (version, repo, logger, fileDescriptors, true)
        {}

        protected override Stream OpenVirtualFile(string path, bool vhdx, out bool writeZeros)
        {
            writeZeros = true;

            // Cleared first so the file can be opened for writing.
            NativeMethods.ClearReadonlyFileAttribute(path);

            try
            {
                // we are not constructing the provider using the Current TraceProvider - we are ok opening with tracing disabled
                return new VhdStream(true, path, false, vhdx ? VhdStream.DiskType.Vhdx : VhdStream.DiskType.Vhd);
            }
            catch (Exception)
            {
                try
                {
                    // Best effort: a failure to restore the attribute is ignored, so the bare
                    // throw rethrows the original open error with its stack.
                    NativeMethods.SetReadonlyFileAttribute(path);
                }
                catch (Exception)
                { }
                throw;
            }
        }

        protected override Stream OpenRawFile(string path, out bool writeZeros)
        {
            writeZeros = true;

            NativeMethods.ClearReadonlyFileAttribute(path);

            try
            {
                // FileMode.Open requires the file to exist. Other handles may read it but not
                // write it.
                return new CompatibleFileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception)
            {
                try
                {
                    NativeMethods.SetReadonlyFileAttribute(path);
                }
                catch (Exception)
                { }
                throw;
            }
        }
    }
}
