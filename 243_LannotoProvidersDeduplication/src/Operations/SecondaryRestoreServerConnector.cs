/*
 * Connects an offsite restore bus to a secondary-target restore provider for the length of a
 * restore, with one thread per direction. Progress from the bus goes to the provider, and the
 * provider's progress and received blocks go back to the bus through event handlers. One thread
 * pulls block requests from the bus and passes them through a one-slot queue to another thread,
 * which calls RequestBlock. A control thread reads commands until a final-data command, an unknown
 * command or a failure, and starts a mapping download thread on SendMapping. Dispose disposes the
 * bus, closes the queue and joins the threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;

namespace Lannoto.Providers.Deduplication.Operations {
    public class SecondaryRestoreServerConnector : IDisposable {
        private readonly Lannoto.Store.Buses.OffsiteRestoreBus bus;
        private readonly Lannoto.Contracts.OffsiteServer.Interfaces.ISecondaryTargetRestoreProvider restore;
        /// <summary>
        /// Started threads, all joined by Dispose; mapping download threads are added to this list
        /// as they start.
        /// </summary>
        private readonly List<System.Threading.Thread> threads;
        /// <summary>
        /// Created with capacity 1. ForceEnqueue puts requests in, and Dispose closes the queue to
        /// end the forwarding thread.
        /// </summary>
        private readonly Common.Core.Collections.BlockingQueueV2<Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs> requests = new Common.Core.Collections.BlockingQueueV2<Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs>(1);

        public SecondaryRestoreServerConnector(
            Lannoto.Store.Buses.OffsiteRestoreBus bus,
            Lannoto.Contracts.OffsiteServer.Interfaces.ISecondaryTargetRestoreProvider restore) {
            this.bus = bus ?? throw new ArgumentNullException("bus");
            this.restore = restore ?? throw new ArgumentNullException("restore");

            // Provider events are forwarded to the bus on whatever thread raises them, not on the
            // threads started below.
            restore.Progress += RestoreOnProgress;
            restore.BlockReceived += RestoreOnBlockReceived;
            threads = new List<System.Threading.Thread> {
                Lannoto.Common.Utils.Threads.Create(ProgressThread, "ProgressThread"),
                Lannoto.Common.Utils.Threads.Create(ControlReaderThread, "ControlReaderThread"),
                Lannoto.Common.Utils.Threads.Create(BlockTransferProcessThread, "BlockTransferProcessThread"),
                Lannoto.Common.Utils.Threads.Create(BlockTransferThread, "BlockTransferThread"),
            };

            foreach (System.Threading.Thread t in threads) {
                t.Start();
            }
        }

        private void ProgressThread() {
            Tracer.Info("Thread started", this);
            try {
                while (true) {
                    // The loop ends only by exception. ObjectDisposedException is treated as
                    // normal shutdown; any other failure aborts the restore and disposes the bus
                    // with that error.
                    Lannoto.Store.Buses.SecondaryProgressEventArgs secondaryProgressEventArgs = this.bus.ProgressEvents.PullEvent();
                    this.restore.ServerProgress(secondaryProgressEventArgs);
                }
            } catch (ObjectDisposedException ex) {
                Tracer.Verbose("Closing thread", this);
            } catch (Exception ex) {
                Tracer.Error("Thread error, aborting", ex, this);
                this.restore.Abort();
                this.bus.Dispose(ex);
            } finally {
                Tracer.Info("Thread finished", this);
            }
        }

        private void ControlReaderThread() {
            Tracer.Info("Thread started", this);
            try {
                RestoreControlCommands? nullable;
                do {
                    // Reset on each pass, so a caught exception leaves it null and ends the loop.
                    // A general failure here aborts the restore but, unlike the other threads,
                    // does not dispose the bus.
                    nullable = null;
                    try {
                        nullable = this.bus.ReceiveControlCommand();
                    } catch (ObjectDisposedException ex) {
                        Tracer.Verbose("Closing thread", this);
                    } catch {
                        Tracer.Info("Thread error, aborting", this);
                        this.restore.Abort();
                    }

                    // A command that HandleControlCommand rejects also ends the loop.
                    if (nullable.HasValue && !HandleControlCommand(nullable.Value)) {
                        nullable = null;
                    }
                } while (nullable.HasValue);
            } finally {
                Tracer.Info("Thread finished", this);
            }
        }

        private bool HandleControlCommand(RestoreControlCommands command) {
            Tracer.Info(string.Format("Handling command {0}", command), this);
            switch (command) {
                // Both final-data commands end the control loop.
                case Lannoto.Store.Buses.RestoreControlCommands.SendFinalData:
                case Lannoto.Store.Buses.RestoreControlCommands.ReceivedFinalData:
                    return false;
                case Lannoto.Store.Buses.RestoreControlCommands.SendMapping:
                    // The download runs on its own thread so the control loop can keep reading
                    // commands; it is added to threads so Dispose joins it.
                    Thread designThread = Lannoto.Common.Utils.Threads.Create(DownloadMappingDataThread, "DownloadMappingDataThread");
                    designThread.Start();
                    this.threads.Add(designThread);
                    return true;
                default:
                    Tracer.Fatal(string.Format("Received unsupported command {0}", command), this);
                    return false;
            }
        }

        public void DownloadMappingDataThread() {
            Tracer.Info("Thread started", this);
            try {
                this.restore.DownloadMappingData((System.IO.Stream) this.bus.MappingStream);
                // Reached only after DownloadMappingData returns without throwing; on a failure
                // the bus is disposed instead.
                this.bus.MappingStream.SignalEndOfStream();
            } catch (ObjectDisposedException ex) {
                Tracer.Verbose("Closing thread", this);
            } catch (Exception ex) {
                Tracer.Error("Thread error, aborting", ex, this);
                this.restore.Abort();
                this.bus.Dispose(ex);
            } finally {
                Tracer.Info("Thread finished", this);
            }
        }

        private void BlockTransferProcessThread() {
            Tracer.Info("Thread started", this);
            try
            {
                Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs request;
                // The loop ends when Dequeue returns false, as after Dispose closes the queue.
                // Each request is forwarded by its source file id and offset.
                while (requests.Dequeue(out request, Lannoto.Common.Core.Deadline.Infinite))
                {
                    this.restore.RequestBlock(request.SourceFileId, request.SourceFileOffset);
                }

                Tracer.Info("Block request queue depleted", this);
            }
            catch (ObjectDisposedException e1)
            {
                Tracer.Verbose("Closing thread", this);
            }
            catch (Exception ex)
            {
                Tracer.Error("Thread error, aborting", ex, this);
                this.restore.Abort();
                this.bus.Dispose(ex);
            }
            finally {
                Tracer.Info("Thread finished", this);
            }
        }

        private void BlockTransferThread() {
            Tracer.Info("Thread started", this);
            try {
                while (true) {
                    Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs blockTransferBackupEventArgs = this.bus.BlockTransferEvents.PullEvent();
                    // Requests go through the queue, so the thread pulling from the bus is
                    // separate from the one calling RequestBlock.
                    this.requests.ForceEnqueue(blockTransferBackupEventArgs);
                }
            } catch (ObjectDisposedException ex) {
                Tracer.Verbose("Closing thread", this);
            } catch (Exception ex) {
                Tracer.Error("Thread error, aborting", ex, this);
                this.restore.Abort();
                this.bus.Dispose(ex);
            } finally {
                Tracer.Info("Thread finished", this);
            }
        }

        private void RestoreOnBlockReceived(object sender, Lannoto.Store.Contracts.BlockTransferRestore blockTransferRestore) {
            try {
                // Runs on the provider's event thread. A disposed bus is only traced; any other
                // failure aborts the restore.
                this.bus.BlockTransfer.PushBlock(blockTransferRestore);
            } catch (ObjectDisposedException ex) {
                Tracer.Verbose("Object disposed", this);
            } catch (Exception ex) {
                Tracer.Error("Aborting", ex, this);
                this.restore.Abort();
            }
        }

        private void RestoreOnProgress(
            object sender,
            Lannoto.Store.Buses.SecondaryProgressEventArgs secondaryProgressEventArgs) {
            try {
                this.bus.ProgressEvents.PushEvent(secondaryProgressEventArgs);
            } catch (ObjectDisposedException ex) {
                Tracer.Verbose("Object disposed", this);
            } catch (Exception ex) {
                Tracer.Error("Aborting", ex, this);
                this.restore.Abort();
            }
        }

        public void Dispose() {
            // The bus is disposed and the request queue closed before joining, because the worker
            // loops end only on a disposed bus, a closed queue or an error.
            this.bus.Dispose();
            this.requests.ClearAndClose(null);
            Lannoto.Common.Utils.Threads.Join(
                (IList<Thread>) this.threads,
                (Deadline) 60000,
                this,
                nameof(Dispose));
        }
    }
}
