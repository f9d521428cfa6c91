/*
 * Opens files as streams whose layering depends on the access mode. A FileStream with a 512-byte
 * buffer is always created. For Write or ReadWrite access it is wrapped first in an
 * ExpandOnWriteStream when a positive expand increment is given, then in a WriteBufferedStream
 * sized from the stream options. The safe variant picks file options from the access mode and
 * turns expansion off. When a caller object is supplied, the chosen layering and parameters are
 * traced at debug level along with the stream's current length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.IO
{
    internal class SmartStreamFactory : ISmartStreamFactory
    {
        public const int FileStreamBufferSize = 512;
        private readonly IStreamOptions _streamOptions;

        /// <summary>
        /// Flags with power-of-two values so GetStreamType can combine layers; for example, Write
        /// access with expansion gives FileStream | WriteBufferedStream | ExpandOnWriteStream,
        /// which is 7.
        /// </summary>
        [Flags]
        private enum StreamType
        {
            Unknown = 0,
            FileStream = 1,
            ExpandOnWriteStream = 2,
            WriteBufferedStream = 4
        }


        public SmartStreamFactory(IStreamOptions streamOptions)
        {
            _streamOptions = streamOptions;
        }

        public Stream SmartCreateSafeFileStream(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            object caller = null,
            [CallerMemberName] string memberName = null)
        {
            // Passes zero for both expand increment and margin, so GetStreamType never adds the
            // expansion layer; writes get WriteThrough and reads get no options.
            return SmartCreateFileStream(path, fileMode, fileAccess, fileShare, GetFileOptions(fileAccess), 0, 0, caller, memberName: memberName);
        }

        public Stream SmartCreateFileStream(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            FileOptions fileOptions,
            long expandIncrement,
            long expandMargin,
            object caller = null,
            [CallerMemberName] string memberName = null)
        {
            // Both checks run before any file is opened, so a bad argument leaves no handle open.
            if (expandIncrement < 0)
            {
                throw new ArgumentException($"Invalid expand increment: {expandIncrement}. Value must be >= 0", nameof(expandIncrement));
            }

            if (expandMargin < 0)
            {
                throw new ArgumentException($"Invalid expand margin: {expandMargin}. Value must be >= 0", nameof(expandMargin));
            }

            // Classifying before the FileStream is constructed means an unsupported access value
            // throws NotSupportedException without touching the file.
            StreamType streamType = GetStreamType(fileAccess, expandIncrement > 0);

            Stream stream = new FileStream(path, fileMode, fileAccess, fileShare, FileStreamBufferSize, fileOptions);

            if (streamType.HasFlag(StreamType.ExpandOnWriteStream))
            {
                // The expansion layer sits directly on the file and the write buffer goes outside
                // it, so writes pass through the buffer before reaching the expansion layer.
                stream = new ExpandOnWriteStream(stream, expandIncrement, expandMargin, false);
            }

            if (streamType.HasFlag(StreamType.WriteBufferedStream))
            {
                stream = new WriteBufferedStream(stream, _streamOptions.BufferedStreamBufferSize, false);
            }

            // Tracing is opt-in: with a null caller nothing is logged and stream.Length is not
            // read.
            if (caller != null)
            {
                var properties = new Dictionary<string, object>
                {
                    {"File stream type", streamType},
                    {"File mode", fileMode},
                    {"File access", fileAccess},
                    {"File share", fileShare},
                    {"File options", fileOptions},
                    {"File stream buffer size", FileStreamBufferSize},
                    {"Length", StringUtils.FormatBytesNicely(stream.Length)}
                };

                if (streamType.HasFlag(StreamType.ExpandOnWriteStream))
                {
                    properties.Add("Expand stream increment", expandIncrement);
                    properties.Add("Expand stream margin", expandMargin);
                }

                if (streamType.HasFlag(StreamType.WriteBufferedStream))
                {
                    properties.Add("Buffered stream buffer size", _streamOptions.BufferedStreamBufferSize);
                }

                Tracer.Debug("Created file stream for file: " + path, properties, caller, memberName);
            }

            return stream;
        }

        /// <summary>
        /// Read yields only FileStream, so expansion is ignored for read-only streams even if an
        /// increment was passed. Write and ReadWrite always add buffering, and add expansion only
        /// when expandOnWrite is true.
        /// </summary>
        private static StreamType GetStreamType(FileAccess fileAccess, bool expandOnWrite)
        {
            StreamType streamType = StreamType.FileStream;

            switch (fileAccess)
            {
                case FileAccess.Read:
                    break;

                case FileAccess.Write:
                case FileAccess.ReadWrite:
                    streamType |= StreamType.WriteBufferedStream;

                    if (expandOnWrite)
                        streamType |= StreamType.ExpandOnWriteStream;
                    break;

                default:
                    throw new NotSupportedException($"File access mode {fileAccess} not supported");
            }

            return streamType;
        }

        /// <summary>
        /// Any access value other than Read, Write or ReadWrite falls out of the switch and throws.
        /// </summary>
        private static FileOptions GetFileOptions(FileAccess fileAccess)
        {
            switch (fileAccess)
            {
                case FileAccess.Read:
                    return FileOptions.None;
                case FileAccess.Write:
                case FileAccess.ReadWrite:
                    return FileOptions.WriteThrough;
            }

            throw new NotSupportedException($"File access mode {fileAccess} not supported");
        }
    }
}
