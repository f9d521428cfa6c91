/*
 * Connects a secondary restore target to an offsite restore bus. The constructor starts two
 * background threads: one pulls blocks and raises BlockReceived for each, and one pulls progress
 * events and records their errors as warnings. Callers download the mapping into a local blocks
 * database, request single blocks, and push progress back over the same bus. A single integer
 * state, changed only through Interlocked calls, moves from Connected to Aborted or Ended and then
 * to Disposed, so the Abort, End and Dispose actions each run at most once.
 */
using System;
using System.IO;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.AosV7.Helpers;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Providers;
using static Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer;
using Lannoto.Store.Operation.Providers.Restore;

namespace Lannoto.Store.AosV7
{
    public class RemoteSecondaryClientRestoreConnector : ISecondaryTargetRestoreProvider, IDisposable
    {
        private readonly OffsiteRestoreBus bus;
        private readonly Thread blockReceiveThread;
        private readonly Thread progressThread;
        private readonly OperationState operationState;

        private readonly object eventLock = new object();

        private enum ConnectorState
        {
            Connected,
            Aborted,
            Ended,
            Disposed
        }

        /// <summary>
        /// Held as an int so Interlocked can act on it. Its default of 0 equals Connected, so a new
        /// connector starts Connected without an explicit assignment.
        /// </summary>
        private int connectorState;

        public event EventHandler<BlockTransferRestore> BlockReceived;
        public event EventHandler<SecondaryRestoreProgress> Progress;

        public RemoteSecondaryClientRestoreConnector(OffsiteRestoreBus bus, OperationState operationState)
        {
            this.operationState = operationState ?? throw new ArgumentNullException(nameof(operationState));
            this.bus = bus ?? throw new ArgumentNullException(nameof(bus));

            // Both threads block on bus pulls until the bus is disposed. Disposal raises
            // ObjectDisposedException in the pull, which ends each loop normally.
            blockReceiveThread = Threads.Create(BlockReceiveThread, "BlockReceive");
            progressThread = Threads.Create(SecondaryRestoreProgress, "SecondaryRestoreProgress");

            blockReceiveThread.Start();
            progressThread.Start();
        }

        /// <summary>
        /// Leaves bus, operationState and both threads null, so only members that do not touch
        /// them, such as DecodeMappingToDatabase, can be used.
        /// </summary>
        internal RemoteSecondaryClientRestoreConnector()
        {
        }

        /// <summary>
        /// Returns the state seen before the call; targetState is written only when that state
        /// equals sourceState.
        /// </summary>
        private ConnectorState CompareExchange(ConnectorState sourceState, ConnectorState targetState)
        {
            return (ConnectorState)Interlocked.CompareExchange(ref connectorState, (int)targetState, (int)sourceState);
        }

        private bool CompareExchanged(ConnectorState sourceState, ConnectorState targetState)
        {
            return CompareExchange(sourceState, targetState) == sourceState;
        }

        private ConnectorState Exchange(ConnectorState targetState)
        {
            return (ConnectorState)Interlocked.Exchange(ref connectorState, (int)targetState);
        }

        /// <summary>
        /// Once the state has left Connected (aborted, ended or disposed), failures are only thrown
        /// or traced and never reach the operation state.
        /// </summary>
        private void SetError(Exception ex)
        {
            if (connectorState == (int)ConnectorState.Connected)
            {
                operationState.SetError(ex, OperationStateType.LocalFailure);
            }
        }

        private void BlockReceiveThread()
        {
            try
            {
                while (true)
                {
                    BlockTransferRestore args;
                    try
                    {
                        // Blocks until the next block arrives. ObjectDisposedException here means
                        // Dispose closed the bus, so the loop ends without an error.
                        args = bus.BlockTransfer.PullBlock();
                    }
                    catch (ObjectDisposedException)
                    {
                        Tracer.Info("Closing thread", this);
                        break;
                    }

                    // Handlers run on this background thread. An exception thrown by a handler
                    // lands in the outer catch, which stops further block delivery.
                    BlockReceived?.Invoke(this, args);
                }
            }
            catch (Exception ex)
            {
                SetError(ex);

                // After a failure, blocks still arriving are pulled and dropped until the bus
                // returns null or is disposed.
                DiscardRemainingBlocksThreadMethod();
            }
        }

        private void SecondaryRestoreProgress()
        {
            try
            {
                while (true)
                {
                    SecondaryProgressEventArgs args;
                    try
                    {
                        args = bus.ProgressEvents.PullEvent();
                    }
                    catch (ObjectDisposedException)
                    {
                        Tracer.Info("Closing thread", this);
                        break;
                    }

                    lock (eventLock)
                    {
                        if (args.Error != null)
                        {
                            // Server errors become warnings, not failures. The warning uses the
                            // ErrorInfo of a LannotoError, or else a new ErrorInfo built from the
                            // exception message.
                            var exception = ExceptionHelpers.ExtractAndLogServerException(args.Error);

                            operationState.AddWarning((exception as Lannoto.Common.Error.LannotoError)?.ErrorInfo ?? new Lannoto.Common.Error.ErrorInfo(exception.Message, new Lannoto.Common.Error.FixedErrorInfo { Message = exception.Message }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SetError(ex);
            }
        }

        private void DiscardRemainingBlocksThreadMethod()
        {
            Tracer.Trace("Discarding blocks", this);
            try
            {
                var blockTransfer = bus.BlockTransfer.PullBlock();

                // A null block ends the drain. ObjectDisposedException and any other exception
                // also end it, but are only traced.
                while(blockTransfer != null)
                {
                    Tracer.Verbose($"Discarded block", this);
                    blockTransfer = bus.BlockTransfer.PullBlock();
                }
            }
            catch (ObjectDisposedException)
            {
                Tracer.Trace("Bus was disposed", this);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed discarding blocks", ex, this);
            }
            finally
            {
                Tracer.Trace("Finished discarding blocks", this);
            }
        }

        private Stream RequestMappingDataStream()
        {
            try
            {
                // The mapping command must be sent before the bus mapping stream is read.
                bus.SendControlCommand(RestoreControlCommands.SendMapping);

                return bus.MappingStream;
            }
            catch (Exception ex)
            {
                SetError(ex);
                throw;
            }
        }

        public string DownloadMappingToDatabase(string tempFolder, bool processBlankBlocks, out System.Collections.Generic.Dictionary<long, long> nonBankSourceFileSizes)
        {
            // Fixed name inside tempFolder. Because Open uses FileMode.CreateNew, a file of that
            // name left in the same folder makes Open throw.
            var databaseFilename = Path.Combine(tempFolder, "BlocksForTransfer.altdb");




            Tracer.Info("Decoding mapping database from server", this);

            var sw = System.Diagnostics.Stopwatch.StartNew();


            var mappingStream = RequestMappingDataStream();
            using (var database = new BlocksForTransferDatabase(databaseFilename))
            {
                database.Open(FileMode.CreateNew);

                // All files and blocks go into one transaction, which is committed only after the
                // whole mapping stream has been decoded.
                using (IUnitOfWork uow = database.StartTransaction())
                {
                    DecodeMappingToDatabase(database, mappingStream, processBlankBlocks, out nonBankSourceFileSizes);

                    uow.Commit();
                }
            }

            sw.Stop();

            Tracer.Info("Finished downloading and decoding mapping in " + Common.Core.StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed), this);

            return databaseFilename;
        }

        internal void DecodeMappingToDatabase(BlocksForTransferDatabase database, Stream stream, bool processBlankBlocks, out System.Collections.Generic.Dictionary<long, long> nonBlankSourceFileSizes)
        {
            var tmpNonBlankSourceFileSizes = new System.Collections.Generic.Dictionary<long, long>();

            using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                long totalPlainNonBlankLength = 0;

                // The running total is reset when each source file starts and stored when it ends.
                // For example, with blocks of 4096, blank 4096 and 1000 bytes and
                // processBlankBlocks false, the file id maps to 5096. With processBlankBlocks
                // true, the blank block is counted too, giving 9192. A repeated file id makes
                // Dictionary.Add throw.
                var decoder = new Decoder
                {
                    OnBeforeSourceFile = sourceFile =>
                    {
                        database.InsertFile(sourceFile.Filename, sourceFile.Size, sourceFile.Id);
                        totalPlainNonBlankLength = 0;
                    },
                    OnAfterSourceFile = sourceFile =>
                    {
                        tmpNonBlankSourceFileSizes.Add(sourceFile.Id, totalPlainNonBlankLength);
                    }
                };

                foreach (var blockInfo in decoder.DecodeMapping(reader))
                {
                    // The non-short-circuit | evaluates both operands, but gives the same result
                    // as ||: blank blocks are kept only when processBlankBlocks is set.
                    if ((!blockInfo.IsBlank) | processBlankBlocks)
                    {                        
                        database.InsertBlock(blockInfo.SourceFileId, blockInfo);

                        totalPlainNonBlankLength += blockInfo.PlaintextLength;
                    }
                }
            }

            // Assigned only after decoding completes, so callers never see a partially filled
            // dictionary.
            nonBlankSourceFileSizes = tmpNonBlankSourceFileSizes;
        }

        public void RequestBlock(int sourceFileId, long sourceFileOffset)
        {
            try
            {
                // The request carries only file id and offset. The block itself arrives later
                // through BlockReceived on the receive thread.
                bus.BlockTransferEvents.PushEvent(new Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs(sourceFileId, sourceFileOffset));
            }
            catch (Exception ex)
            {
                SetError(ex);
                throw;
            }
        }

        public void ServerProgress(SecondaryRestoreProgress args)
        {
            // Conversion runs outside the try, so a conversion failure propagates without being
            // passed to SetError.
            var aosTransferProgressEventArgs = SecondaryProgressEventArgs.ConvertToAosRestoreProgress(args);

            try
            {
                bus.ProgressEvents.PushEvent(aosTransferProgressEventArgs);
            }
            catch (Exception ex)
            {
                SetError(ex);
                throw;
            }
        }

        public void Abort()
        {
            // Only the first of Abort or End that finds the state Connected sends its command;
            // later calls do nothing. A send failure is logged as a warning and not rethrown.
            if (CompareExchanged(ConnectorState.Connected, ConnectorState.Aborted))
            {
                try
                {
                    bus.SendControlCommand(RestoreControlCommands.Abort);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed sending abort to server", ex, this);
                }
            }
        }

        public void End()
        {
            if (CompareExchanged(ConnectorState.Connected, ConnectorState.Ended))
            {
                try
                {
                    bus.SendControlCommand(RestoreControlCommands.End);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed sending end to server", ex, this);
                }
            }
        }

        public void Dispose()
        {
            // A connector still Connected therefore sends End before disposal, while an aborted
            // one does not send anything.
            End();

            // The atomic exchange lets only the first Dispose call dispose the bus; repeated calls
            // return at once.
            ConnectorState previousState = Exchange(ConnectorState.Disposed);

            if (previousState != ConnectorState.Disposed)
            {
                Tracer.Info("Waiting before disposing bus", this);

                // Blocks the caller for ten seconds. Disposing the bus afterwards is what stops
                // both background threads; they are not joined.
                Thread.Sleep(10000);

                Tracer.Info("Disposing bus", this);

                bus?.Dispose();

                Tracer.Info("Bus disposed", this);
            }
        }
    }
}
