/*
 * Reference-counts one open stream per PPF id in a dictionary guarded by its own lock. Init opens
 * or reuses the entry; Do looks the stream up and runs the caller's work while holding a lock on
 * that stream. ReleasePPFStream drops a reference and disposes the stream on the last one. Init
 * must come before Do for an id, or Do throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.PPF.Contracts;

namespace Lannoto.Store.Foundation.PPF.Streams
{
    /// <summary>
    /// Keeps one open stream per PPF for the page stores that write it. Each Init takes a
    /// reference and each ReleasePPFStream gives one back; the last one closes the stream. Calls
    /// through Do are serialized per stream, since they move its position.
    /// </summary>
    public class ReadWritePPFStreamManager : IPPFStreamManager
    {
        private readonly IFolderPPFPathProvider _pathProvider;
        private readonly ISmartStreamFactory _streamFactory;
        private readonly IPPFOptions _ppfOptions;
        /// <summary>
        /// Pairs each stream with the number of Init calls not yet released.
        /// </summary>
        private readonly Dictionary<int, (Stream Stream, int References)> _streams = new Dictionary<int, (Stream, int)>();

        public ReadWritePPFStreamManager(IFolderPPFPathProvider pathProvider, ISmartStreamFactory streamFactory, IPPFOptions ppfOptions)
        {
            _pathProvider = pathProvider;
            _streamFactory = streamFactory;
            _ppfOptions = ppfOptions;
        }

        /// <summary>
        /// Read lets other handles read the file while this one may write; the read-only subclass
        /// widens it.
        /// </summary>
        protected virtual FileShare Share => FileShare.Read;

        public void Init(int ppfId, FileMode fileMode, FileAccess fileAccess, bool expandOnWrite)
        {
            lock (_streams)
            {
                if (_streams.TryGetValue(ppfId, out var entry))
                {
                    // A repeat Init only counts; its mode, access and expand flag are ignored, so
                    // the first call's settings stay.
                    _streams[ppfId] = (entry.Stream, entry.References + 1);
                    return;
                }

                var path = _pathProvider.GetPagedPayloadFilePath(ppfId);
                // A new PPF may be the realm's first, so its data folder is created with it, as
                // the backup location manager does for uploaded files.
                if (fileMode != FileMode.Open)
                {
                    // Create, CreateNew, OpenOrCreate, Truncate and Append may make a new file, so
                    // its folder must exist; a folder that already exists is left as it is.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                // The expanding stream, sized by the options' increment and margin, is used only
                // when writing is both allowed and requested.
                var stream = expandOnWrite && fileAccess != FileAccess.Read
                    ? _streamFactory.SmartCreateFileStream(path, fileMode, fileAccess, Share, FileOptions.None,
                        _ppfOptions.ExpandStreamIncrement, _ppfOptions.ExpandStreamMargin, this)
                    : _streamFactory.SmartCreateSafeFileStream(path, fileMode, fileAccess, Share, this);
                // Added only after the factory returns, so a failed open leaves no entry behind.
                _streams.Add(ppfId, (stream, 1));
            }
        }

        public void Do(int ppfId, Action<Stream> action)
        {
            Do<object>(ppfId, stream =>
            {
                action(stream);
                return null;
            });
        }

        public T Do<T>(int ppfId, Func<Stream, T> func)
        {
            Stream stream;
            lock (_streams)
            {
                if (!_streams.TryGetValue(ppfId, out var entry))
                {
                    throw new InvalidOperationException($"PPF {ppfId} stream is not open");
                }

                // The dictionary lock is released before func runs, so slow work on one PPF does
                // not block the others.
                stream = entry.Stream;
            }

            lock (stream)
            {
                return func(stream);
            }
        }

        public void ReleasePPFStream(int ppfId)
        {
            Stream toClose = null;
            lock (_streams)
            {
                // An id that is not open is ignored.
                if (_streams.TryGetValue(ppfId, out var entry))
                {
                    if (entry.References > 1)
                    {
                        _streams[ppfId] = (entry.Stream, entry.References - 1);
                    }
                    else
                    {
                        _streams.Remove(ppfId);
                        // Disposed outside the dictionary lock but under the stream lock, so it
                        // waits for a func already running in Do.
                        toClose = entry.Stream;
                    }
                }
            }

            if (toClose != null)
            {
                lock (toClose)
                {
                    toClose.Dispose();
                }
            }
        }
    }
}
