/*
 * Bundles everything needed to start one PPF: its id, allocator, options and session context, plus
 * the path provider, stream factory and stream manager used to reach its files. Paths for the file
 * header and for the two metadata copies are fetched from the path provider on first use and
 * cached per instance, keyed by a paged-payload file metadata built from the id. The
 * SmartCreate...Stream methods open those paths through the stream factory. CreatePpfMainStream
 * builds the main data stream and initializes it with the stored expand-on-write flag.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal sealed class PpfStartParams
    {
        public readonly int Id;

        public readonly IMemAllocator<byte> MemAllocator;
        public readonly IPPFOptions PPFOptions;
        public readonly IAbortableSessionContext AbortableSessionContext;

        private readonly FileMetadata _ppfFileMetadata;
        private readonly IFolderPPFPathProvider _pathProvider;
        private readonly ISmartStreamFactory _streamFactory;
        private readonly IPPFStreamManager _ppfStreamManager;
        private readonly bool _expandOnWrite;

        private string _fileHeaderPath;
        private string[] _fileMetadataPaths = new string[2];   // only two copies

        public PpfStartParams(int ppfId, IFolderPPFPathProvider pathProvider, ISmartStreamFactory streamFactory, IPPFStreamManager ppfStreamManager, IAbortableSessionContext abortableSessionContext, IMemAllocator<byte> memAllocator, IPPFOptions ppfOptions, bool expandOnWrite)
        {
            Id = ppfId;

            // The metadata identifies this PPF to the path provider as a paged-payload file keyed
            // by its id.
            _ppfFileMetadata = new FileMetadata(FileCategory.PagedPayload, new IdPayload(ppfId));
            _pathProvider = pathProvider;

            _streamFactory = streamFactory;
            _ppfStreamManager = ppfStreamManager;
            AbortableSessionContext = abortableSessionContext;
            MemAllocator = memAllocator;
            PPFOptions = ppfOptions;
            _expandOnWrite = expandOnWrite;
        }

        /// <summary>
        /// Resolved on first access; the constructor does no path lookups.
        /// </summary>
        private string FileHeaderPath
        {
            get
            {
                if (_fileHeaderPath == null)
                {
                    _fileHeaderPath = _pathProvider.GetPagedPayloadFileHeaderPath(_ppfFileMetadata);
                }

                return _fileHeaderPath;
            }
        }

        /// <summary>
        /// Copy numbers are 1-based: copy 1 uses slot 0 and copy 2 uses slot 1, and any other
        /// number throws IndexOutOfRangeException from the array.
        /// </summary>
        private string GetFileMetadataPath(int copyNumber)
        {
            var index = copyNumber - 1;
            if (_fileMetadataPaths[index] == null)
            {
                _fileMetadataPaths[index] = _pathProvider.GetPagedPayloadFileMetadataPath(_ppfFileMetadata, copyNumber);
            }

            return _fileMetadataPaths[index];
        }

        public Stream SmartCreateSafeFileHeaderStream(FileMode fileMode, FileAccess fileAccess, FileShare fileShare, object caller, [CallerMemberName] string memberName = null)
        {
            return _streamFactory.SmartCreateSafeFileStream(FileHeaderPath, fileMode, fileAccess, fileShare, caller, memberName);
        }

        public Stream SmartCreateSafeFileMetadataStream(int copyNumber, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, object caller, [CallerMemberName] string memberName = null)
        {
            return _streamFactory.SmartCreateSafeFileStream(GetFileMetadataPath(copyNumber), fileMode, fileAccess, fileShare, caller, memberName);
        }

        /// <summary>
        /// Init runs before the stream is returned, with the mode and access given here and the
        /// expand-on-write flag fixed at construction, so the caller receives an initialized
        /// stream.
        /// </summary>
        public PpfMainStream CreatePpfMainStream(FileMode fileMode, FileAccess fileAccess)
        {
            var ppfMainStream = new PpfMainStream(Id, _ppfStreamManager);
            ppfMainStream.Init(fileMode, fileAccess, _expandOnWrite);
            return ppfMainStream;
        }
    }
}
