/*
 * Frees the pages of blocks that are queued for deletion from one page store, on a long-running
 * background task that the constructor starts. Callers feed batches through AddBlocksToDelete,
 * signal the end with CompleteAddingBlocksToDelete and then block on WaitForDeletion, while the
 * task keeps taking groups until TryRemoveNext returns false. Each group loads one page per turn
 * and goes back to the tail of the set until its leading payload can be checked against the block
 * header or loading stops. Its pages are then marked free whether or not the check passed. A
 * failure on the task is logged, cancels the session and is rethrown.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Foundation.PPF.Plumbing;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.PPF
{
    public sealed class FastFolderBlockDeleter : IBlockDeleter
    {
        readonly PageStore pageStore;
        readonly IAbortableSessionContext abortableSessionContext;
        readonly IMaintenanceOperationSummary operationSummary;
        readonly bool failOnLogicErrors;
        readonly IMemAllocator<byte> memAllocator;
        /// <summary>
        /// Not readonly because Dispose sets it to null, which makes a second Dispose call do
        /// nothing.
        /// </summary>
        PageGroupSet<PageGroupBlockShared> pageGroupSet;
        readonly System.Threading.Tasks.Task deleterTask;
        readonly BetterMonitor monitor;

        /// <summary>
        /// Receives the deleted block, its generation and the freed byte count, which is the page
        /// count times the frame size.
        /// </summary>
        Action<BlockShared, int, int> _onBlockDeleted;

        public Action<BlockShared, int, int> OnBlockDeleted
        {
            set { _onBlockDeleted = value; }
        }

        Action<BlockShared> _onBlockNotDeleted;

        public Action<BlockShared> OnBlockNotDeleted
        {
            set { _onBlockNotDeleted = value; }
        }

        public FastFolderBlockDeleter(PageStore pageStore, int capacity, IAbortableSessionContext abortableSessionContext, IMaintenanceOperationSummary operationSummary, bool failOnLogicErrors, IMemAllocator<byte> memAllocator)
        {
            this.pageStore = pageStore;
            this.abortableSessionContext = abortableSessionContext;
            this.operationSummary = operationSummary;
            this.failOnLogicErrors = failOnLogicErrors;
            this.memAllocator = memAllocator;
            monitor = new BetterMonitor();
            // Shares the monitor created above, and is created with duplicates disallowed.
            pageGroupSet = new PageGroupSet<PageGroupBlockShared>(capacity, monitor, allowDuplicates: false);
            // Starting the task here lets deletion run while batches are still being added.
            // LongRunning asks the scheduler for a dedicated thread.
            deleterTask = new System.Threading.Tasks.Task(Deleter, abortableSessionContext.AnyCancellation, System.Threading.Tasks.TaskCreationOptions.LongRunning);
            deleterTask.Start();
        }

        public int PPFId => pageStore.Id;

        public void AddBlocksToDelete(IEnumerable<BlockShared> blockBatch)
        {
            // Each group loads at most 64 payload bytes, and those bytes are later checked against
            // the block header. ToArray builds the whole batch first so that it goes into the set
            // in a single Add call.
            var pageGroups = blockBatch.Select(block => new PageGroupBlockShared(pageStore.PageIO, block, memAllocator) { PayloadSizeLimit = 64 }).ToArray();
            pageGroupSet.Add(pageGroups, abortableSessionContext.AnyCancellation);
        }

        public void CompleteAddingBlocksToDelete()
        {
            pageGroupSet.CompleteAdding();
        }

        public void WaitForDeletion()
        {
            // An exception rethrown by Deleter reaches the caller here, wrapped in an
            // AggregateException.
            deleterTask.Wait();
        }

        void Deleter()
        {
            long pagesDeleted = 0;
            TimeRecorder recorder = null;
            ulong pageGroups = 0;
            ulong failures = 0;
            ulong successes = 0;
            try
            {
                Tracer.Debug("(Deleter) start", this);
                // The recorder is paused right away and only resumed around page IO, so time spent
                // waiting on the queue is not recorded.
                recorder = operationSummary.StartRecording(pageStore.Id, MaintenanceMetricKey.PPFRemoveBlocks);
                recorder.Pause();
                while (pageGroupSet.TryRemoveNext(out var pageGroup, abortableSessionContext.AnyCancellation))
                {
                    pageGroups++;
                    recorder.Start();
                    // The load step runs through ErrorHandling.Apply, and its bool result decides
                    // between the checked path and the best-effort path below.
                    bool loadOk = ErrorHandling.Apply(() => pageGroup.LoadNextPage(), failOnLogicErrors, this, this, nameof(Deleter));
                    recorder.Pause();
                    if (loadOk && !pageGroup.AreAllPagesLoaded)
                    {
                        // A group goes back to the tail of the queue while it has fewer payload
                        // bytes than the limit or its full page list is still unknown. For
                        // example, with a limit of 64 and 40 bytes after the first page, it is
                        // re-queued for another turn.
                        if (pageGroup.PayloadSizeLoaded < pageGroup.PayloadSizeLimit || pageGroup.AllPageNumbers == null)
                        {
                            // Add pageGroup to the tail of the queue and not more must wait to be processed and is a fairer way to distribute work among pageGroups.
                            pageGroupSet.ForceAdd(pageGroup, abortableSessionContext.AnyCancellation);
                            recorder.RecordPeriodically();
                            continue;
                        }
                    }
                    // The header is checked only when exactly the limit was loaded and every page
                    // number is known. A block whose whole payload is 30 bytes loads all its
                    // pages, but 30 is not 64, so it takes the best-effort path.
                    if (loadOk && pageGroup.PayloadSizeLoaded == pageGroup.PayloadSizeLimit && pageGroup.AllPageNumbers != null)
                        loadOk = ErrorHandling.Apply(() => {
                            var serializedPayload = pageGroup.LoadedPayload();
                            BlockSerializer.CheckBlockHeader(serializedPayload.ToArray(), pageGroup.SharedBlock);
                        }, failOnLogicErrors, this, this, nameof(Deleter));
                    else
                        loadOk = false;
                    // If the full page list is unknown, only the pages actually loaded are freed.
                    var pageNumbers = pageGroup.AllPageNumbers ?? pageGroup.LoadedPages.Select(pg => pg.Header.PageNumber).ToList();
                    if (loadOk)
                        successes++;
                    else
                    {
                        // Best effort deletion does not wait for load completion. The load will fail if some of the pages are corrupt or missing.
                        // This is one of the root causes that allows the system to progress beyond one corrupted page. Since this is layered on
                        // lower level best attempt page operations there is no guarantee that everything is going to succeed but in the end a
                        // best effort is good enough.
                        failures++;
                        Tracer.Warn("Deleting pages on a best effort basis", new Dictionary<string, object> {
                            { "Group", pageGroup },
                            { "PayloadSizeLoaded", pageGroup.PayloadSizeLoaded },
                            { "KnownPages", string.Join(", ", pageNumbers) }
                        }, this, nameof(Deleter));
                    }
                    recorder.Start();
                    // Freeing happens on both the success and the failure path, and the group's
                    // slack size is passed along with the pages.
                    pageStore.PageIO.MarkPagesAsFree(pageNumbers, pageGroup.SlackSize);
                    recorder.Pause();
                    pagesDeleted += pageNumbers.Count;
                    // For example, 3 pages with a 65536-byte frame size report 196608 bytes freed.
                    _onBlockDeleted?.Invoke(pageGroup.SharedBlock, pageGroup.Generation, pageNumbers.Count() * pageStore.FrameSize);
                    pageGroup.Dispose();
                    recorder.RecordPeriodically();
                }
                // Pages counts every dequeue, including re-queued turns, and PageGroups counts
                // only the groups whose header check succeeded.
                Tracer.Debug("(Deleter) ready", new Dictionary<string, object> {
                    { "Pages", pageGroups },
                    { "PageGroups", successes },
                    { "PagesDeleted", pagesDeleted },
                    { "Sweeps", pageGroupSet.SweepCount },
                    { "WaitOnEmpty", pageGroupSet.WaitOnEmptyQueueCount },
                    { "Failures", failures }
                }, this, nameof(Deleter));
            }
            catch (Exception ex)
            {
                Tracer.Error("(Deleter) failed", ex, this, nameof(Deleter));
                // Signals a session abort so that other work observing the session can stop, then
                // rethrows to fault the task.
                abortableSessionContext.SessionAbortCancellationSource.Cancel();
                throw;
            }
            finally
            {
                // Metrics are written even after a failure, and errors here are swallowed so they
                // cannot replace the original exception.
                try
                {
                    recorder?.Dispose();
                    operationSummary.UpdatePPFMetrics(pageStore.Id, (m) => {
                        m[LongQuantityKey.PagesDeleted] = pagesDeleted;
                    });
                }
                catch
                {
                    // Ignore
                }
            }
        }

        public void Dispose()
        {
            // Does not wait for the deleter task; callers wait with WaitForDeletion first.
            pageGroupSet?.Dispose();
            pageGroupSet = null;
        }
    }
}
