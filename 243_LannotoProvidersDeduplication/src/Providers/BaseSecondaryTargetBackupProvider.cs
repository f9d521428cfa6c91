/*
 * Runs the receiving side of a deduplicated secondary backup. It reads mapping data on the calling
 * thread to work out which block checksums are missing, sizes the payload, selects storage and
 * checks free space. It then starts two threads: a writer thread that owns a Bridge and stores
 * incoming blocks, and a request thread that raises a block request for each unique missing
 * checksum. Callers return payloads through TransferBlock, and the block that brings the
 * outstanding count to zero queues a null end marker that lets the writer finish, update the
 * repository and unlock it. Errors travel as ProgressEvent arguments, and End joins both threads,
 * logs statistics once and disposes the contexts.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Common.Backup;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.IO;
using System.Threading;
using Lannoto.Providers.Deduplication.Contracts;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using VmConfigDetailsEventArgs = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetailsEventArgs;
using VmConfigDetails = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails;
using BlockTransferBackupEventArgs = Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs;
using BlockWithPayload = Lannoto.Store.Contracts.BlockWithPayload;

namespace Lannoto.Providers.Deduplication.Providers
{
  public abstract class BaseSecondaryTargetBackupProvider : ISecondaryTargetBackupProvider
  {
    protected readonly ILogProvider Logger;
    /// <summary>
    /// Per-session state shared by the calling thread and both worker threads, including the
    /// outstanding checksum count, the abort flag, the incomplete blocks database path and
    /// statistics. It must be assigned before TransferMappingData, which dereferences it without a
    /// null check.
    /// </summary>
    internal SessionSecondaryContext SessionSecondaryContext;
    protected readonly IDedupService DedupSvc;
    protected readonly IProfileFolderProvider ProfileFolderProvider;
    protected string IncompleteBlocksDbPath;
    /// <summary>
    /// Both thread fields are set only when TransferMappingData passes the free space check. End
    /// joins them and clears them after a successful join.
    /// </summary>
    protected Thread RunWriterChannelThread;
    protected Thread RequestPayloadsThread;
    protected readonly IConfigurationProvider ConfigurationProvider;
    protected readonly BackupDescriptor BackupDescriptor;
    protected readonly int DegreeOfParallelism;
    /// <summary>
    /// On a first backup the seeding threshold check is skipped, and the flag is also passed to
    /// SelectRawDataFile.
    /// </summary>
    protected readonly bool FirstBackup;
    protected readonly DateTime? PrevVersionTimestamp;
    protected readonly string TempFolder;
    protected readonly Telemetry Telemetry;
    /// <summary>
    /// End swaps this to null atomically, so the statistics block runs at most once even if End is
    /// called again; if it is never assigned, statistics are not logged.
    /// </summary>
    protected Telemetry.TrackedMetric RootMetric;
    /// <summary>
    /// Measured in gigabytes; zero or a negative value disables the check.
    /// </summary>
    protected readonly int SeedingThreshold;

    /// <summary>
    /// Published by the writer thread before it runs the bridge, and read by the request thread,
    /// TransferBlock and the abort paths. It is not cleared when the writer's using block disposes
    /// the bridge.
    /// </summary>
    internal Bridge channelWriter;
    internal IRepositoryBackupContext repoBackupContext;
    public event EventHandler<VmConfigDetailsEventArgs> TransferredVmConfigEvent;
    public event EventHandler<BlockTransferBackupEventArgs> BlockRequestEvent;
    public event EventHandler<SecondaryProgressEventArgs> ProgressEvent;
    protected readonly BlockSizeParameters blockSizeParameters;

    /// <summary>
    /// Returns null while no session context is assigned.
    /// </summary>
    public System.Collections.Generic.IDictionary<int, BackupStatistics> StatsAllFiles => SessionSecondaryContext?.StatsAllFiles;

    protected BaseSecondaryTargetBackupProvider(
      BackupDescriptor backupDesc,
      bool firstBackup,
      DateTime? prevVersionTimestamp,
      IConfigurationProvider configProvider,
      IDedupService dedupService,
      IProfileFolderProvider profileFolderProvider,
      ILogProvider logProvider,
      string tempFolder,
      Telemetry telemetry,
      int degreeOfParallelism,
      BlockSizeParameters blockSizeParameters,
      int seedingThreshold = 0)
    {
      // Only the logger is validated; every other argument is stored as given, including nulls.
      if (logProvider == null)
        throw new ArgumentNullException(nameof(logProvider));

      this.blockSizeParameters = blockSizeParameters;
      Logger = logProvider;
      ConfigurationProvider = configProvider;
      SeedingThreshold = seedingThreshold;
      DedupSvc = dedupService;
      ProfileFolderProvider = profileFolderProvider;
      Telemetry = telemetry;
      BackupDescriptor = backupDesc;
      FirstBackup = firstBackup;
      PrevVersionTimestamp = prevVersionTimestamp;
      DegreeOfParallelism = degreeOfParallelism;
      TempFolder = tempFolder;
    }

    /// <summary>
    /// Copies the delegate to a local so that an unsubscribe between the null check and the call
    /// cannot leave it null; the trace is written only when a handler ran.
    /// </summary>
    protected void RaiseUploadVmConfigsEvent(VmConfigDetailsEventArgs e)
    {
      EventHandler<VmConfigDetailsEventArgs> handler = this.TransferredVmConfigEvent;
      if (handler == null)
        return;
      handler(this, e);
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "VM Config ID " + e.VmConfigDetails.Id + " event fired");
    }

    protected void RaiseBlockRequestEvent(BlockTransferBackupEventArgs evt) => this.BlockRequestEvent?.Invoke(this, evt);

    /// <summary>
    /// While the writer thread runs, PropagateErrorToChannelWriter is subscribed here, so raising
    /// an event whose Error is set also puts that error on the bridge.
    /// </summary>
    protected void RaiseProgressEvent(SecondaryProgressEventArgs evt)
    {
      if (evt.Error != null) this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Raising error", evt.Error);
      if (evt.IsOperationComplete) this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), evt.Operation.ToString() + ": Raising operation complete progress");
      this.ProgressEvent?.Invoke(this, evt);
    }

    /// <summary>
    /// The order matters: the reader must populate the checksums before their total size can be
    /// measured, and storage is selected from that size before the incomplete count is set. If
    /// CheckFreeSpace returns false, no thread is started and this method returns without throwing.
    /// </summary>
    public void TransferMappingData(ulong nonBlankBlockCount, Stream sourceStream)
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Requesting missing blocks");
      this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RequestBlocksAsync, 0L));
      this.SessionSecondaryContext.MappingNonBlankBlockCount = nonBlankBlockCount;
      this.RunReaderChannel(sourceStream);
      this.SessionSecondaryContext.TotalPayloadBytesRequired = this.SessionSecondaryContext.GetFileCheckSumsSize();
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Total size required = " + this.SessionSecondaryContext.TotalPayloadBytesRequired.ToString());
      this.SessionSecondaryContext.CreateBlocksEncounteredDictionary();
      // The checked cast throws OverflowException if the required byte total exceeds
      // long.MaxValue, before any storage is selected.
      long requiredSpace = Estimate.AdjustSpaceRequiredForCompression(checked((long) this.SessionSecondaryContext.TotalPayloadBytesRequired), this.Logger);
      long requiredSpaceWithLeeway = Estimate.AddLeewayToSpaceRequired(requiredSpace, this.Logger);
      this.repoBackupContext.SelectRawDataFile(this.FirstBackup, requiredSpaceWithLeeway);
      this.repoBackupContext.FetchFreeSpaceDatabase();
      // Sets the counter that TransferBlock decrements and returns the same count for logging.
      long checksumsRequired = this.SessionSecondaryContext.SetTotalIncompleteChecksums();
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Payloads Required: " + checksumsRequired.ToString());
      if (this.CheckFreeSpace(requiredSpaceWithLeeway))
      {
        this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Start, 0L, requiredSpaceWithLeeway));
        // May throw when the threshold is exceeded; the exception reaches the caller before either
        // thread exists.
        if (!this.FirstBackup)
          this.CheckSeedingThreshold(this.SeedingThreshold);
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Starting payload requests");
        // The request thread later opens the incomplete blocks database itself by path with
        // FileMode.Open.
        this.SessionSecondaryContext.CloseAllOpenDBs();
        // The writer is started first so that the request thread, which captures
        // RunWriterChannelThread on entry, can see whether the writer has ended while it waits for
        // the bridge.
        this.RunWriterChannelThread = Threads.Create(new ThreadStart(this.RunWriterChannelThreadMethod), "RunWriterChannelThreadMethod");
        this.RunWriterChannelThread.Start();
        this.RequestPayloadsThread = Threads.Create(new ThreadStart(this.RequestPayloadsThreadMethod), "RequestPayloadsThreadMethod");
        this.RequestPayloadsThread.Start();
      }
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Done requesting missing blocks");
    }

    protected abstract bool CheckFreeSpace(long sizeRequired);

    /// <summary>
    /// Throws until the writer thread has published its bridge, so blocks cannot be sent before
    /// payload requests can begin.
    /// </summary>
    public void TransferBlock(BlockWithPayload blockPlusPayload)
    {
      Bridge channelSecondaryTargetBackupWriterInstance = this.channelWriter;
      if (channelSecondaryTargetBackupWriterInstance == null)
        throw new InvalidOperationException("Secondary Backup Channel is closed");
      // The block is queued before the decrement so that the one caller that sees zero sends the
      // end marker only after every block has been queued; this keeps that null marker behind the
      // final block.
      channelSecondaryTargetBackupWriterInstance.PutBlock(this.SessionSecondaryContext.GetSingleBlockSourceForChecksum(blockPlusPayload));
      // Interlocked because several callers may deliver blocks at once. With a count of 3, the
      // third call gets 0 and sends the marker; any further calls drive the count negative and
      // send no second marker.
      long value = Interlocked.Decrement(ref this.SessionSecondaryContext.TotalIncompleteChecksums);
      if (value != 0L)
        return;
      channelSecondaryTargetBackupWriterInstance.PutBlock(null);
    }

    /// <summary>
    /// The flag set here is read by the RequestPayloads loop and by both thread methods' catch
    /// blocks, which then stop raising error events. The check and the set are not one atomic step.
    /// </summary>
    public void AbortBackup(bool userAbort)
    {
      if (this.SessionSecondaryContext.AbortCalled)
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Abort has already been called");
      }
      else
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Abort has been called");
        this.SessionSecondaryContext.AbortCalled = true;
        // If the writer has not yet published a bridge, nothing is put on it and only the flag
        // records the abort.
        this.channelWriter?.PutError(new Exception("ALTERR_AOS_CLIENTERROR_001"));
      }
    }

    /// <summary>
    /// Join waits on both threads up to the configured timeout. A failure there is reported as an
    /// error progress event rather than thrown, and the statistics and disposal steps still run.
    /// </summary>
    public void End()
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "End has been called");
      try
      {
        Threads.Join(this.ConfigurationProvider.DedupEndSecondaryBackupTimeout, this.Logger, this, System.Reflection.MethodInfo.GetCurrentMethod(), this.RequestPayloadsThread, this.RunWriterChannelThread);
        this.RequestPayloadsThread = (Thread) null;
        this.RunWriterChannelThread = (Thread) null;
      }
      catch (Exception ex)
      {
        try
        {
          this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Start, ex));
        }
        catch (Exception ex1)
        {
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Error ignored while signaling error", ex1);
        }
      }
      // A non-null result means this is the first End call and a root metric was set; only then
      // are statistics gathered.
      Telemetry.TrackedMetric exchange = Interlocked.Exchange<Telemetry.TrackedMetric>(ref this.RootMetric, (Telemetry.TrackedMetric) null);
      if (this.SessionSecondaryContext != null && exchange != null)
      {
        try
        {
          // The metric is disposed before CloseStatistics reads the telemetry duration.
          exchange.Dispose();
          BackupStatistics closeStatistics = this.SessionSecondaryContext.CloseStatistics(this.Telemetry.TotalDuration);
          using (this.BackupDescriptor.Logger.TraceRegion(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Statistics and Telemetry"))
          {
            // One entry per source file, logged under that file's name; the VM totals, bad block
            // statistics and telemetry follow.
            foreach (BackupStatistics backupStatistics in (System.Collections.Generic.IEnumerable<BackupStatistics>) this.SessionSecondaryContext.StatsAllFiles.Values)
              this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), (ILoggable) backupStatistics, "Statistics for " + Lannoto.Base.IO.Paths.GetFileName(backupStatistics.SourceDescriptor.OriginalPath) + ":");
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), (ILoggable) closeStatistics, "Statistics for VM");
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), (ILoggable) this.SessionSecondaryContext.BlacklistStats, "Statistics for Bad Blocks");
            this.BackupDescriptor.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), (ILoggable) this.Telemetry, "Secondary backup telemetry");
          }
        }
        catch (Exception ex)
        {
          // Statistics failures are only logged so that the contexts below are still disposed.
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Error reporting statistics", ex);
        }
      }
      // Disposal happens whether or not the join succeeded.
      this.SessionSecondaryContext?.Dispose();
      this.repoBackupContext?.Dispose();
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Done");
    }

    /// <summary>
    /// Runs synchronously on the calling thread. The reader gets no bridge, and its processed and
    /// total counts are forwarded as RequestBlocksAsync progress events. Exceptions are logged and
    /// rethrown, so TransferMappingData stops before any sizing.
    /// </summary>
    protected void RunReaderChannel(Stream sourceStream)
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Analysing mapping DB");
      try
      {
        using (ChannelSecondaryTargetBackupReader backupReader = new ChannelSecondaryTargetBackupReader((Bridge) null, sourceStream, this.SessionSecondaryContext, this.DegreeOfParallelism, (Action<long, long>) ((processed, total) => this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RequestBlocksAsync, processed, total)))))
          backupReader.Run();
        this.SessionSecondaryContext.LogTimings();
      }
      catch (Exception ex)
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), ex);
        throw;
      }
      finally
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Analysed mapping DB");
      }
    }

    /// <summary>
    /// After the bridge is open, it requests every missing payload. If nothing was requested, this
    /// thread queues the end marker itself, because with a count of zero no TransferBlock call can
    /// reach zero and send it.
    /// </summary>
    protected void RequestPayloadsThreadMethod()
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Requesting Payloads start");
      try
      {
        Bridge channelSecondaryTargetBackupWriterInstance;
        // Captured once; this is the writer thread started just before this one by
        // TransferMappingData.
        Thread writerThread = this.RunWriterChannelThread;
        // Polls every 100 ms until the writer thread has published an open bridge, because the two
        // threads are started back to back and requests must not outrun the writer. If the writer
        // thread has ended without an open bridge, polling stops.
        do
        {
          channelSecondaryTargetBackupWriterInstance = this.channelWriter;
          if (channelSecondaryTargetBackupWriterInstance == null || !channelSecondaryTargetBackupWriterInstance.IsOpen)
          {
            if (writerThread != null && !writerThread.IsAlive)
            {
              this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "RunWriterChannelThreadMethod has ended, no payloads requested");
              return;
            }
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Waiting for RunWriterChannelThreadMethod to start");
            Thread.Sleep(100);
          }
        }
        while (channelSecondaryTargetBackupWriterInstance == null || !channelSecondaryTargetBackupWriterInstance.IsOpen);
        long requestedCount = this.RequestPayloads();
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("{0} payloads were requested", (object) requestedCount));
        // When payloads were requested, the end marker is left to the TransferBlock call that
        // drains the counter.
        if (requestedCount != 0L)
          return;
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Signalling RunWriterChannelThreadMethod to end");
        channelSecondaryTargetBackupWriterInstance.PutBlock((BlockSource) null);
      }
      catch (Exception ex)
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), WrappedException.Unwrap(ex));
        try
        {
          // During an abort, the error is expected, so it is not turned into a progress event.
          if (this.SessionSecondaryContext.AbortCalled)
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Ignoring exception as abort is in progress");
          else
            this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Start, ex));
        }
        catch (Exception ex1)
        {
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Error ignored while signaling error", ex1);
        }
      }
      finally
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Requesting Payloads complete");
      }
    }

    /// <summary>
    /// The bridge comes from the abstract factory and is published before Run, which ends the
    /// request thread's polling once the bridge reports open. After Run returns normally, the
    /// repository is updated, then unlocked, and an End progress event is raised, in that order.
    /// </summary>
    protected void RunWriterChannelThreadMethod()
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Starting Channel Secondary Target Backup Writer");
      try
      {
        using (Bridge channelSecondaryTargetBackupWriterInstance = this.GetChannelSecondaryTargetBackupWriterInstance())
        {
          Bridge backupWriter = this.channelWriter = channelSecondaryTargetBackupWriterInstance;
          try
          {
            // Subscribed only for the life of Run, so error events raised by other threads, such
            // as a request thread failure, reach the bridge. The finally block removes it, so
            // later errors are not sent to a disposed bridge.
            this.ProgressEvent += new EventHandler<SecondaryProgressEventArgs>(this.PropagateErrorToChannelWriter);
            backupWriter.Run();
          }
          catch (Exception ex)
          {
            // Puts the error on the bridge only if it holds none yet, so it does not replace an
            // earlier one such as the abort error.
            if (backupWriter.Error == null)
            {
              this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Putting error on writer bridge");
              backupWriter.PutError(ex);
            }
            throw;
          }
          finally
          {
            this.ProgressEvent -= new EventHandler<SecondaryProgressEventArgs>(this.PropagateErrorToChannelWriter);
          }
        }
        // When the mapping needed no payload bytes, a completion progress event with value 1 is
        // raised before the repository update.
        if (this.SessionSecondaryContext.TotalPayloadBytesRequired == 0UL)
        {
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "No blocks transferred, raising operation complete");
          this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Start, 1L));
        }
        else
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Block transfer complete");
        this.SessionSecondaryContext.UpdateRepository(new Action<SecondaryProgressEventArgs>(this.RaiseProgressEvent));
        this.repoBackupContext.Unlock();
        this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.End, 1L));
      }
      catch (Exception ex)
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), WrappedException.Unwrap(ex));
        try
        {
          if (this.SessionSecondaryContext.AbortCalled)
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Ignoring exception as abort is in progress");
          else
            this.RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Start, ex));
        }
        catch (Exception ex1)
        {
          this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Error ignored while signaling error", ex1);
        }
      }
      finally
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Channel Secondary Target Backup Writer Complete");
      }
    }

    /// <summary>
    /// Ignores events that carry no error. Failures are logged as warnings and not rethrown,
    /// because this runs inside RaiseProgressEvent on whichever thread raised the error.
    /// </summary>
    private void PropagateErrorToChannelWriter(object sender, SecondaryProgressEventArgs evt)
    {
      if (evt.Error == null)
      {
        return;
      }
      try
      {
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Propagating error to writer channel");
        this.channelWriter?.PutError(evt.Error);
        this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Propagated");
      }
      catch (Exception ex)
      {
        this.Logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Failed to put error on writer channel", ex);
      }
    }

    /// <summary>
    /// Raises one request per unique checksum in the incomplete blocks database and counts it. The
    /// abort flag is checked after each request, so the returned count includes the request made
    /// just before the abort was noticed.
    /// </summary>
    private long RequestPayloads()
    {
      long requestedCount = 0;
      using (IncompleteBlocksDatabase incompleteBlocksDatabase = new IncompleteBlocksDatabase(this.SessionSecondaryContext.IncompleteBlocksDbPath, this.Logger))
      {
        incompleteBlocksDatabase.Open(FileMode.Open);
        foreach (BlockSource blockSource in incompleteBlocksDatabase.ReadAllUniqueFileChecksums())
        {
          this.RaiseBlockRequestEvent(new BlockTransferBackupEventArgs(blockSource.SourceFileId, blockSource.OffsetInSource));
          ++requestedCount;
          if (this.SessionSecondaryContext.AbortCalled)
          {
            this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Requesting Payloads aborting");
            try
            {
              // The loop stops whether or not putting the abort error on the bridge succeeds.
              this.channelWriter?.PutError(new Exception("ALTERR_AOS_CLIENTERROR_001"));
              break;
            }
            catch (Exception ex)
            {
              this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Error while putting error on WriterChannel", ex);
              break;
            }
          }
        }
      }
      return requestedCount;
    }

    internal abstract Bridge GetChannelSecondaryTargetBackupWriterInstance();

    public abstract bool Start();

    /// <summary>
    /// The gigabyte limit is converted to bytes. For example, 2 GB becomes 2048 MB and then
    /// 2,147,483,648 bytes; a requirement of 3,000,000,000 bytes exceeds it and throws, while a
    /// requirement equal to the limit passes.
    /// </summary>
    protected void CheckSeedingThreshold(int seedingThresholdInGb)
    {
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Checking seeding threshold. Limit = " + seedingThresholdInGb.ToString() + " GB");
      if (seedingThresholdInGb <= 0)
        return;
      long seedingThresholdInMb = (long) seedingThresholdInGb * 1024L;
      long seedingThresholdInBytes = seedingThresholdInMb * 1024L * 1024L;
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Seeding threshold in bytes = " + seedingThresholdInBytes.ToString());
      // Converts the unsigned total to long for the comparison and for the size strings in the
      // message.
      long totalPayloadBytesRequired = (long) this.SessionSecondaryContext.TotalPayloadBytesRequired;
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Size Required: " + totalPayloadBytesRequired.ToString());
      if (totalPayloadBytesRequired <= seedingThresholdInBytes)
        return;
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Threshold exceeded");
      this.Logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), "Non manual trigger type not supported. Size Required: {0}, Seeding Threshold: {1}", (object) totalPayloadBytesRequired, (object) seedingThresholdInBytes);
      // The message is an error code followed by the required and allowed sizes as formatted
      // strings, each set off by the "|^|" separator.
      throw new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_015|^|" + StringUtilities.ConvertToSizeString(totalPayloadBytesRequired) + "|^|" + StringUtilities.ConvertToSizeString(seedingThresholdInBytes));
    }

    public abstract void TransferVmConfig(VmConfigDetails vmConfig);
  }
}
