/*
 * Adapts an offsite restore bus to ISecondaryTargetRestoreProvider, converting between the bus's
 * offsite-server data types and the Store types. The constructor starts two background threads.
 * One pulls blocks and raises BlockReceived; the other pulls progress events and raises Progress.
 * Outgoing calls (the mapping request, block requests, progress, abort and end) write to the bus's
 * control writer or event queues. Failures in those calls go to SignalError unless disposing is
 * set, and are then rethrown. Dispose sets disposing, sends End, waits ten seconds and then
 * disposes the bus.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Buses;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;

namespace Lannoto.Providers.Deduplication.Providers
{
   public class RemoteSecondaryClientRestoreConnector : ISecondaryTargetRestoreProvider
   {
      public event EventHandler<BlockTransferRestore> BlockReceived;
      public event EventHandler<SecondaryProgressEventArgs> Progress;
      /// <summary>
      /// Serializes Progress raised by the progress thread with the three error notifications in
      /// SignalError, so they never interleave.
      /// </summary>
      private readonly object eventLock = new object();
      private readonly OffsiteRestoreBus bus;
      private readonly Thread blockReceiveThread;
      private readonly Thread progressThread;
      private ILogProvider logger;
      /// <summary>
      /// Volatile so the reader threads and callers see Dispose's write without locking. Once it is
      /// true, errors are no longer passed to SignalError.
      /// </summary>
      private volatile bool disposing;

      public RemoteSecondaryClientRestoreConnector(OffsiteRestoreBus bus, ILogProvider logger)
      {
         // A null logger falls back to BlankLogProvider.Instance, so later Trace calls need no
         // null check.
         logger = logger ?? BlankLogProvider.Instance;
         this.logger = logger;
         if (bus == null)
         {
            throw new ArgumentNullException(nameof(bus));
         }

         this.bus = bus;

         // Block reader: each pulled block is converted and raised. A null from PullBlock stays
         // null through ToStoreBlock and is raised as is.
         this.blockReceiveThread = Lannoto.Common.Utils.Threads.Create(() =>
         {
            try
            {
               while (true)
               {
                  BlockTransferRestore event1;

                  try
                  {
                     event1 = ToStoreBlock(bus.BlockTransfer.PullBlock());
                  }
                  catch (ObjectDisposedException)
                  {
                     // An ObjectDisposedException from the pull counts as normal shutdown: it is
                     // traced and the thread ends without signaling an error.
                     this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "closing block receive thread");
                     return;
                  }

                  this.BlockReceived?.Invoke(this, event1);
               }
            }
            catch (Exception e)
            {
               // Any other failure, including one thrown by a BlockReceived handler, ends this
               // reader. A separate thread then keeps draining the bus's remaining blocks, and the
               // error is signaled unless disposing.
               Lannoto.Common.Utils.Threads.Create(this.DiscardRemainingBlocksThreadMethod).Start();

               if (!this.disposing)
               {
                  this.SignalError(e);
               }
            }
         }, name: "SecondaryRestoreBlockReceive");

         this.progressThread = Lannoto.Common.Utils.Threads.Create(() =>
         {
            try
            {
               while (true)
               {
                  SecondaryProgressEventArgs e;
                  try
                  {
                     e = ToStoreProgress(bus.ProgressEvents.PullEvent());
                  }
                  catch (ObjectDisposedException)
                  {
                     this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "closing progress thread");
                     return;
                  }

                  // Raised under eventLock so it cannot run at the same time as SignalError's
                  // notifications.
                  lock (eventLock)
                  {
                     this.Progress?.Invoke(this, e);

                  }
               }
            }
            catch (Exception e)
            {
               if (!this.disposing)
               {
                  this.SignalError(e);
               }
            }
         }, name: "SecondaryRestoreProgress");

         // Both threads start only after the bus field and both thread objects exist, since the
         // thread bodies use them.
         this.blockReceiveThread.Start();
         this.progressThread.Start();

      }

      // The bus carries the offsite server's block and progress types, while
      // ISecondaryTargetRestoreProvider hands out the Store ones: the fields are copied, and the
      // progress operation, whose values differ between the two, is mapped by name.
      private static BlockTransferRestore ToStoreBlock(Lannoto.Contracts.OffsiteServer.Data.BlockTransferRestore block)
      {
         if (block == null)
         {
            return null;
         }
         return new BlockTransferRestore
         {
            FileId = block.FileId,
            FileOffset = block.FileOffset,
            PlaintextChecksum = block.PlaintextChecksum,
            TreatedChecksum = block.TreatedChecksum,
            CompressedChecksum = block.CompressedChecksum,
            PlaintextLength = block.PlaintextLength,
            TreatedLength = block.TreatedLength,
            EncryptionIV = block.EncryptionIV,
            Payload = block.Payload,
         };
      }

      private static SecondaryProgressEventArgs ToStoreProgress(Lannoto.Contracts.OffsiteServer.Data.SecondaryProgressEventArgs progress)
      {
         // The operation is matched by enum name, for example the bus's Error becomes the Store's
         // Error. A name missing from the Store enum makes Enum.Parse throw, and that ends the
         // progress thread through its catch.
         var operation = (SecondaryProgressEventArgs.OperationType)Enum.Parse(typeof(SecondaryProgressEventArgs.OperationType), progress.Operation.ToString());
         // AssembleProgress is given processed units before total units.
         return SecondaryProgressEventArgs.AssembleProgress(operation, progress.ProcessedUnits, progress.TotalUnits, progress.Error);
      }

      private static Lannoto.Contracts.OffsiteServer.Data.SecondaryProgressEventArgs ToBusProgress(SecondaryProgressEventArgs progress)
      {
         var operation = (Lannoto.Contracts.OffsiteServer.Data.SecondaryProgressEventArgs.OperationType)Enum.Parse(typeof(Lannoto.Contracts.OffsiteServer.Data.SecondaryProgressEventArgs.OperationType), progress.Operation.ToString());
         // Arguments here go total-then-processed, the reverse of the order passed to
         // AssembleProgress in ToStoreProgress.
         return new Lannoto.Contracts.OffsiteServer.Data.SecondaryProgressEventArgs(operation, progress.TotalUnits, progress.ProcessedUnits, progress.Error);
      }

      private void DiscardRemainingBlocksThreadMethod()
      {
         this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "DiscardRemainingBlocksThreadMethod started");
         try
         {
            // Discards blocks until PullBlock returns null. Any exception stops the loop with a
            // warning, so this thread never throws.
            while (null != this.bus.BlockTransfer.PullBlock())
            {
               this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Discarding block");
            }
         }
         catch (Exception ex)
         {
            this.logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Stopping discarding blocks", ex);
         }
         finally
         {
            this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "DiscardRemainingBlocksThreadMethod finished");
         }
      }

      /// <summary>
      /// Sends three notifications under eventLock, each in its own try so one failure cannot skip
      /// the rest: an Error progress event, a null BlockReceived, and the error pushed back over
      /// the bus. For ObjectDisposedException only the null block is sent.
      /// </summary>
      private void SignalError(Exception ex)
      {
         lock (this.eventLock)
         {
            try
            {
               if (!(ex is ObjectDisposedException))
               {
                  this.Progress?.Invoke(
                     this,
                     new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex));
               }
            }
            catch
            {
                //ignored
            }

            try
            {
               // A null block is raised for every error, so BlockReceived handlers are told that
               // no further blocks will come.
               this.BlockReceived?.Invoke(this, null);
            }
            catch
            {
                //ignored
            }

            try
            {
               if (!(ex is ObjectDisposedException))
               {
                  // The error is also pushed back to the server. If the push fails, the failure is
                  // ignored here.
                  this.bus.ProgressEvents.PushEvent(ToBusProgress(
                     new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex)));
               }
            }
            catch
            {
                //ignored
            }
         }
      }

      public void DownloadMappingData(Stream stream)
      {
         try
         {
            // The mapping request is written before the mapping stream is read.
            this.bus.ControlWriter.Write((int) Lannoto.Store.Buses.RestoreControlCommands.SendMapping);
            // Copies with an 81920-byte buffer. A failure in the write or the copy is signaled,
            // unless disposing, and then rethrown.
            this.bus.MappingStream.LannotoCopyTo(stream, 81920);
         }
         catch (Exception e)
         {
            if (!this.disposing)
            {
               this.SignalError(e);
            }

            throw;
         }
      }

      public void RequestBlock(int sourceFileId, long sourceFileOffset)
      {
         try
         {
            // Only queues the request (file id and offset). The block itself arrives later on the
            // block reader thread through BlockReceived.
            this.bus.BlockTransferEvents.PushEvent(new BlockTransferBackupEventArgs(sourceFileId, sourceFileOffset));
         }
         catch (Exception e)
         {
            if (!this.disposing)
            {
               this.SignalError(e);
            }

            throw;
         }
      }

      public void ServerProgress(SecondaryProgressEventArgs args)
      {
         try
         {
            this.bus.ProgressEvents.PushEvent(ToBusProgress(args));
         }
         catch (Exception e)
         {
            // As in the other outgoing calls, the error is signaled only while not disposing, and
            // the rethrow always happens, so the caller sees the failure either way.
            if (!this.disposing)
            {
               this.SignalError(e);
            }

            throw;
         }
      }

      public void Abort()
      {
         try
         {
            // Failures here are only traced, never signaled or rethrown, so Abort does not throw
            // an exception from the write.
            this.bus.ControlWriter.Write((int)Lannoto.Store.Buses.RestoreControlCommands.Abort);
         }
         catch (Exception ex)
         {
            this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed sending abort to server",ex);
            //We might be trying to send abort when reader is down, that the server is already disconnected =/
         }
      }

      public void End()
      {
         try
         {
            // End is also called from Dispose, where the swallowed failure keeps disposal going on
            // to the bus.
            this.bus.ControlWriter.Write((int)Lannoto.Store.Buses.RestoreControlCommands.End);
         }
         catch (Exception ex)
         {
            this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed sending end to server", ex);
            //We might be trying to send end when reader is down, that the server is already disconnected =/
         }
      }

      public void Dispose()
      {
         // Set first so failures caused by the shutdown itself, on either thread or in the calls
         // below, are not reported as errors.
         this.disposing = true;
         this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "trying to send end command");
         this.End();
         this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "end command sent");
         // A fixed ten-second pause between sending End and disposing the bus, so Dispose blocks
         // for at least that long.
         Thread.Sleep(10000);
         this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "disposing bus");
         // A pull that fails with ObjectDisposedException after this point ends its reader thread
         // quietly.
         this.bus.Dispose();
         this.logger.Trace(this, MethodInfo.GetCurrentMethod(), "bus disposed");
      }
   }
}
