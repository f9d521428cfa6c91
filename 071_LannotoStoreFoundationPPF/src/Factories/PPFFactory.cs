/*
 * Builds PageStore instances from injected dependencies, choosing per call which stream manager,
 * file access, session context and expand-on-write flag the store gets. New stores and read-write
 * opens share the read-write stream manager, while read-only opens use the separate read-only
 * manager. Opening for optimization swaps the regular abortable session context for the dynamic
 * one and turns expand-on-write off. A normal read-write open keeps the regular context with
 * expand-on-write on, and a read-only open has it off.
 */
using System.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.PPF.Factories
{
    internal class PPFFactory : IPPFFactory
    {
        private readonly IFolderPPFPathProvider _ppfPathProvider;
        private readonly ISmartStreamFactory _streamFactory;
        private readonly IPPFStreamManager _readonlyPPFStreamManager;
        private readonly IPPFStreamManager _rwPPFStreamManager;
        private readonly IAbortableSessionContext _abortableSessionContext;
        private readonly DynamicAbortableSessionContext _dynamicSessionContext;
        private readonly IMemAllocator<byte> _memAllocator;
        private readonly IPPFOptions _ppfOptions;
        
        public PPFFactory(IFolderPPFPathProvider ppfPathProvider,
                          ISmartStreamFactory streamFactory,
                          IPPFStreamManager readonlyPPFStreamManager,
                          IPPFStreamManager rwPPFStreamManager,
                          IAbortableSessionContext abortableSessionContext,
                          IMemAllocator<byte> memAllocator,
                          IPPFOptions ppfOptions,
                          DynamicAbortableSessionContext dynamicSessionContext)
        {
            _ppfPathProvider = ppfPathProvider;
            _streamFactory = streamFactory;
            _readonlyPPFStreamManager = readonlyPPFStreamManager;
            _rwPPFStreamManager = rwPPFStreamManager;
            _abortableSessionContext = abortableSessionContext;
            _memAllocator = memAllocator;
            _ppfOptions = ppfOptions;
            _dynamicSessionContext = dynamicSessionContext;
        }

        /// <summary>
        /// A new store always goes through the read-write stream manager with the regular session
        /// context; the default frame size is 65536 bytes.
        /// </summary>
        public PageStore CreateNew(int id, int frameSize = 65536) =>
            new PageStore(_ppfPathProvider, _streamFactory, _rwPPFStreamManager,
                _abortableSessionContext, _memAllocator, _ppfOptions, id, frameSize);

        private PageStore Open(int id, FileAccess fileAccess, IPPFStreamManager ppfStreamManager, IAbortableSessionContext sessionContext, bool expandOnWrite)
        {
            return new PageStore(_ppfPathProvider, _streamFactory, ppfStreamManager, sessionContext, _memAllocator, _ppfOptions, id, fileAccess, expandOnWrite);
        }

        /// <summary>
        /// Example: Open(7, true) gives ReadWrite access, the dynamic session context and
        /// expandOnWrite false; Open(7, false) gives the regular context and expandOnWrite true.
        /// </summary>
        public PageStore Open(int id, bool forOptimization) => 
            Open(id, FileAccess.ReadWrite, _rwPPFStreamManager,
                forOptimization ? _dynamicSessionContext : _abortableSessionContext, !forOptimization);

        public PageStore OpenReadOnly(int id) => 
            Open(id, FileAccess.Read, _readonlyPPFStreamManager, _abortableSessionContext, false);
    }
}
