/*
 * Describes where a restore writes: either a file at DestinationPath that is created and sized on
 * open, or a stream obtained from a delegate by key. Both paths end in a WriteBufferedZeroStream
 * wrapper returned as a lease, and releasing the lease disposes that wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Kernel.Utilities;

namespace Lannoto.Providers.Deduplication.Contracts
{
    public class TargetDescriptor : ITargetDescriptor, IRenderableAsProperties
    {
        private readonly Func<string, Stream> restoreStream;
        private readonly string discKey;
        private readonly long originalSize;

        /// <summary>
        /// Rejects negative sizes because the value becomes the file length in OpenRestoreStream;
        /// with this constructor alone DestinationPath stays null.
        /// </summary>
        public TargetDescriptor(string source, long originalSize)
        {
            SourcePath = source;
            if (originalSize < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(originalSize));
            }

            this.originalSize = originalSize;
        }

        public TargetDescriptor(string source, string destinationPath, long originalSize)
            : this(source, originalSize)
        {
            DestinationPath = destinationPath;
        }

        public TargetDescriptor(string source, string destinationPath, long originalSize, Func<string, Stream> restoreStream)
            : this(source, destinationPath, originalSize)
        {
            this.restoreStream = restoreStream;
            // With this constructor the delegate is keyed by the destination path.
            discKey = destinationPath;
        }

        /// <summary>
        /// Skips the size check and leaves the size at zero; the size is only used when no delegate
        /// is given.
        /// </summary>
        public TargetDescriptor(string source, Func<string, Stream> restoreStream, string discKey)
        {
            SourcePath = source;
            DestinationPath = source;
            this.restoreStream = restoreStream;
            this.discKey = discKey;
        }

        public string SourcePath { get; private set; }

        public string DestinationPath { get; private set; }

        public ILease<Stream> OpenRestoreStream()
        {
            Stream stream;

            if (restoreStream == null)
            {
                // The folder is created first because the file stream cannot be opened in a
                // missing folder.
                var folder = Path.GetDirectoryName(DestinationPath);
                if (!FolderOp.Exists(folder))
                {
                    FolderOp.Create(folder);
                }

                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // handles out while the restore writes.
                stream = new CompatibleFileStream(
                    DestinationPath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    Base.IO.FileOp.FileAttrib.EnableAutomaticSparseCompression | Base.IO.FileOp.FileAttrib.EnableWriteBufferingIfNoHardware);

                // Sets the final length up front, so the file has its full size even where nothing
                // is written later.
                stream.SetLength(originalSize);
            }
            else
            {
                stream = restoreStream(discKey);
            }

            stream = new WriteBufferedZeroStream(stream, (int) 4.MB());

            // The release callback disposes the wrapper captured above rather than its argument;
            // here they are the same object.
            return Lease.Create(stream, stream_ => stream.Dispose());
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add("SourcePath", SourcePath);
            props.Add("DestinationPath", DestinationPath);
            // Renders the delegate itself, not a stream from it.
            props.Add("restoreStream", restoreStream);
        }
    }
}
