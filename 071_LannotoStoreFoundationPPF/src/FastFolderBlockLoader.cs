/*
 * Loads blocks from read-only page stores on a background task, fills each block from its pages
 * and passes it to the loaded callback. AddBlockToLoad opens the block's store by its PPF id and
 * queues a page group. CompleteAddingBlocksToLoad ends the input, and WaitForLoading joins the
 * task. Each turn reads one page through the manager's safe-access call and puts an unfinished
 * group back at the tail. A failure logs, cancels the session and rethrows.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.PPF.Plumbing;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.PPF
{
    public sealed class FastFolderBlockLoader : IBlockLoader
    {
        readonly IReadOnlyPpfManager readonlyPpfManager;
        readonly int capacity;
        readonly IAbortableSessionContext abortableSessionContext;
        readonly IMemAllocator<byte> memAllocator;
        readonly BetterMonitor monitor;
        PageGroupSet<PageGroupBlockInfo> pageGroupSet;
        readonly System.Threading.Tasks.Task loaderTask;

        Action<BlockInfo, System.Threading.CancellationToken> _onBlockLoaded;

        public Action<BlockInfo, System.Threading.CancellationToken> OnBlockLoaded
        {
            set { _onBlockLoaded = value; }
        }

        public FastFolderBlockLoader(IReadOnlyPpfManager readonlyPpfManager, int capacity, IAbortableSessionContext abortableSessionContext, IMemAllocator<byte> memAllocator)
        {
            this.readonlyPpfManager = readonlyPpfManager;
            this.capacity = capacity;
            this.abortableSessionContext = abortableSessionContext;
            this.memAllocator = memAllocator;
            monitor = new BetterMonitor();
            // Unlike the deleter, this set allows duplicate groups.
            pageGroupSet = new PageGroupSet<PageGroupBlockInfo>(capacity, monitor, allowDuplicates: true);
            loaderTask = new System.Threading.Tasks.Task(Loader, abortableSessionContext.AnyCancellation, System.Threading.Tasks.TaskCreationOptions.LongRunning);
            loaderTask.Start();
        }

        public void AddBlockToLoad(BlockInfo block)
        {
            // The cast throws InvalidCastException if the block's location is not a
            // PPFBlockLocation.
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            // The store is opened here so that the group can be built on that store's PageIO.
            var container = readonlyPpfManager.GetOrOpenReadOnlyPPF(location.PPFId);
            var pageGroup = new PageGroupBlockInfo(container.PageIO, block, memAllocator);
            pageGroupSet.Add(pageGroup, abortableSessionContext.AnyCancellation);
        }

        public void CompleteAddingBlocksToLoad()
        {
            pageGroupSet.CompleteAdding();
        }

        public void WaitForLoading()
        {
            loaderTask.Wait();
        }

        void Loader()
        {
            ulong numOfPages = 0;
            ulong numOfPageGroups = 0;
            try
            {
                Tracer.Debug("(Loader) start", this);
                // Caches the last store used, so consecutive groups from the same PPF skip the
                // lookup. It is passed by ref, so the safe-access call may replace it.
                PageStore lastContainer = null;
                while (pageGroupSet.TryRemoveNext(out var pageGroup, abortableSessionContext.AnyCancellation))
                {
                    // Counts every dequeue, which is one page read attempt per turn, across all
                    // groups.
                    numOfPages++;
                    if (lastContainer == null || lastContainer.Id != pageGroup.PpfId)
                        lastContainer = readonlyPpfManager.GetOrOpenReadOnlyPPF(pageGroup.PpfId);
                    // Read a page and if this is not the last one add it back to the queue.
                    // This behavior is tailored for standard reload placement - each next page has more chances
                    // to be in the cache than the previous one due to the nature of hash map and a perfect LRU.
                    // If we reload various groups of pages the algorithm might not be optimized for cache coherence.
                    if (readonlyPpfManager.AccessReadonlyPPFSafely(pageGroup.PpfId, ref lastContainer, (_) =>
                    {
                        // Returns true only once the last page has been read. A false result sends
                        // the group back to the queue.
                        pageGroup.LoadNextPage();
                        return pageGroup.AreAllPagesLoaded;
                    },
                    (_) => pageGroup.PpfInstanceId))
                    {
                        // The block is populated only after all its pages are loaded, and the
                        // group is disposed after the callback returns.
                        pageGroup.PopulateBlockFromLoadedPages();
                        _onBlockLoaded?.Invoke(pageGroup.InfoBlock, abortableSessionContext.AnyCancellation);
                        pageGroup.Dispose();
                        numOfPageGroups++;
                    }
                    else
                        pageGroupSet.ForceAdd(pageGroup, abortableSessionContext.AnyCancellation);
                }
                Tracer.Debug("(Loader) ready", new Dictionary<string, object> {
                    { "Pages", numOfPages },
                    { "PageGroups", numOfPageGroups },
                    { "Sweeps", pageGroupSet.SweepCount },
                    { "WaitOnEmpty", pageGroupSet.WaitOnEmptyQueueCount }
                }, this, nameof(Loader));
            }
            catch (Exception ex)
            {
                Tracer.Error("(Loader) failed", ex, this, nameof(Loader));
                abortableSessionContext.SessionAbortCancellationSource.Cancel();
                throw;
            }
        }

        public void Dispose()
        {
            // Does not stop or wait for the loader task; WaitForLoading does that.
            pageGroupSet?.Dispose();
            pageGroupSet = null;
        }
    }
}
