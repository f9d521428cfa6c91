using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.V6DT.Pipes;
using Lannoto.Providers.V6DT.Providers.RemoteDataTransfer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Lannoto.Providers.V6DT.Filters
{
    internal class WcfReceivers
    {
        public class ClientSimpleReceive : ReaderFilter
        {
            private byte[] treatedSizeBytes;
            private UTF8Encoding textConverter;
            private int lastSequenceId;
            private int requestSequence;
            private string errorMessage = "";

            public SortedList<int, byte[]> SequenceBuffer;

            private RemoteTransferClient remoteTransferClient;
            private bool sandboxVerificationHeaderPresent;
            private RemoteDataTransferSettings dtsDownload;

            private object packetLock;
            private List<int> packetList;
            private volatile bool queueError;
            private volatile bool queueClosed;

            public ClientSimpleReceive(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor) { }

            public override void Initialize()
            {
                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialising filter");

                // We need to initialise our own buffer to strip out the
                // buffer size information in the received array
                treatedSizeBytes = new byte[4];

                // Used to read the sequence number from the received data
                textConverter = new UTF8Encoding();

                // Set the sequence trackers to a known value
                lastSequenceId = -1;
                requestSequence = 0;
                SequenceBuffer = new SortedList<int, byte[]>();

                var rtcd = ConnectionDetailsManager.GetPreconfiguredConnectionDetails(ConnectionDetailsManager.ConnectionDetailsType.WAN);
                rtcd.ServerAddress = ProcessDescriptor.WcfOptions.WanConnectionDetails.ServerAddress;
                rtcd.Port = ProcessDescriptor.WcfOptions.ServerBackupLocation.DataPort.ToString(CultureInfo.InvariantCulture);

                // Initialize Download Channel
                remoteTransferClient = new RemoteTransferClient(ProcessDescriptor.LogProvider, null, DataDownloaded);
                remoteTransferClient.Initialize(4, rtcd);

                dtsDownload = new RemoteDataTransferSettings
                {
                    BlockRetryCount = 0,
                    BlockRetryWait = 5000,
                    MaxDownloadBytesPerSecond = 0L,
                    MaxUploadBytesPerSecond = 0L,
                    VerifyEachBlock = false
                };

                // Initialize Packet List
                packetLock = new object();
                packetList = new List<int>();

                queueClosed = false;
                queueError = false;

                // Determine if we are verifying
                sandboxVerificationHeaderPresent = ProcessDescriptor.Options.SandboxVerification && ProcessDescriptor.Options.ReverseDelta;
                FilterTrace(MethodBase.GetCurrentMethod().Name, $"Sandbox Verification Header Present = {sandboxVerificationHeaderPresent}");

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialised");
            }

            internal override void Cleanup()
            {
                var tracemethod = MethodBase.GetCurrentMethod().Name;

                FilterTrace(
                    tracemethod,
                    "Entered filter cleanup...");

                if (remoteTransferClient != null)
                {
                    // First we'll lose the download event handler
                    FilterTrace(tracemethod, "Setting data downloaded function to null");
                    remoteTransferClient.SetDataDownloadedFunc(null);

                    // Close down the remote transfer object
                    remoteTransferClient.CloseAndDispose();
                    FilterTrace(
                        tracemethod,
                        "Cleanup complete.");
                }
            }

            protected override int DoWork()
            {
                // If we haven't yet closed the queue, request the next data
                if (!queueError && !queueClosed)
                {
                    lock (packetLock)
                    {
                        packetList.Add(requestSequence);
                    }

                    // Request another packet from the server, if this fails,
                    // bail.
                    if (!remoteTransferClient.DownloadData(requestSequence++, ProcessDescriptor.WcfOptions.FileId,
                            dtsDownload, out errorMessage))
                    {
                        queueError = true;
                    }
                }

                // Break out when the queue is closed and we don't have anything outstanding, or we error.
                if ((queueClosed) || queueError)
                {
                    if (queueError)
                    {
                        // Throw if we encountered an error
                        if (errorMessage.StartsWith("ALTERR_DOWNLOAD_NONRETRYABLE_999"))
                        {
                            Exception exceptionToThrowFurther = null;
                            try
                            {
                                // Build Exception List and throw
                                var errorMsg = new ErrorMessage();
                                var errors = ErrorMessageHandler.ConvertFromBase64String(errorMessage.Substring(errorMessage.IndexOf("|^|", StringComparison.Ordinal) + 3));
                                if (errors.Count > 0) errorMsg = errors[0];
                                for (var i = errorMsg.Items.Count - 1; i > -1; i--)
                                {
                                    var errorToThrowFurther = errorMsg.Items[i].ErrorCode;
                                    foreach (var argument in errorMsg.Items[i].ErrorParameters)
                                    {
                                        errorToThrowFurther += $"|^|{argument}";
                                    }

                                    exceptionToThrowFurther = exceptionToThrowFurther == null ? new Exception(errorToThrowFurther) : new Exception(errorToThrowFurther, exceptionToThrowFurther);
                                }
                            }
                            catch (Exception ex)
                            {
                                FilterTrace(
                                    MethodBase.GetCurrentMethod().Name,
                                    "Cannot rebuild exception from server", ex);
                            }

                            throw new Exception("ALTERR_DATA_FILTER_755", exceptionToThrowFurther);
                        }

                        throw new Exception("ALTERR_DATA_FILTER_756", new Exception(errorMessage));
                    }

                    lock (packetLock)
                    {
                        // If the queue has been closed it is possible that
                        // we don't need to wait for the outstanding results
                        if (packetList.Count == 0)
                        {
                            BreakLoop = true;
                        }
                    }
                }

                return 0;
            }

            private void SplitAndQueue(byte[] block)
            {
                // This splits and queues multiple blocks at a time to allow for local
                // buffering and filesystem buffering
                var from = 0;

                while (from < block.Length)
                {
                    // Read the size
                    Buffer.BlockCopy(block, from, treatedSizeBytes, 0, treatedSizeBytes.Length);

                    // Add in enough space for the header
                    var dataSize = BitConverter.ToInt32(treatedSizeBytes, 0);
                    var headerSize = 12 + (sandboxVerificationHeaderPresent ? 1024 : 0);

                    if ((dataSize < 0) || ((long)from + dataSize + headerSize > block.Length))
                    {
                        throw new Exception("ALTERR_DATA_FILTER_757");
                    }

                    var cleanBuff = new byte[dataSize + headerSize];

                    // Copy the block into the new buffer
                    Buffer.BlockCopy(block, from, cleanBuff, 0, cleanBuff.Length);

                    // Pop on the queue
                    OutQueue.Enqueue(cleanBuff);

                    // Increment from
                    from = from + cleanBuff.Length;
                }
            }

            private bool DataDownloaded(RemoteDataTransferDownloadEventArgs e)
            {
                var traceMethod = MethodBase.GetCurrentMethod().Name;
                switch (e.DownloadResult)
                {
                    case RemoteDataTransferDequeueResult.Success:
                        // First we need to trim the sequence number off the front of our 
                        // buffer to check it is in the correct sequence.
                        WorkingBuffer = e.DataReceived;
                        var currentSequenceId = int.Parse(textConverter.GetString(WorkingBuffer, 0, 64));

                        // Next we need to take a safe copy of the data that we expect to pass out of this filter
                        var safeBuffer = new byte[WorkingBuffer.Length - 64];
                        Buffer.BlockCopy(WorkingBuffer, 64, safeBuffer, 0, safeBuffer.Length);

                        if (lastSequenceId == (currentSequenceId - 1))
                        {
                            // Send on the data
                            SplitAndQueue(safeBuffer);
                            lastSequenceId++;

                            // Save also any other buffered results stored
                            // because their sequence number was large
                            while (SequenceBuffer.ContainsKey(lastSequenceId + 1))
                            {
                                SplitAndQueue(SequenceBuffer.Values[SequenceBuffer.IndexOfKey(lastSequenceId + 1)]);
                                lastSequenceId++;
                                SequenceBuffer.Remove(lastSequenceId);
                            }
                        }
                        else
                        {
                            // Hold the buffer until its turn comes, and trace when more than 10 are waiting
                            SequenceBuffer.Add(currentSequenceId, safeBuffer);

                            if (SequenceBuffer.Count > 10)
                            {
                                FilterTrace(traceMethod, $"*** OUT OF SEQUENCE BUFFER COUNT: {SequenceBuffer.Count}");
                            }
                        }
                        break;
                    case RemoteDataTransferDequeueResult.QueueCompleted:
                        // Close the plex down when no more data is incoming
                        queueClosed = true;
                        break;
                    case RemoteDataTransferDequeueResult.Error:
                        goto default;
                    default:
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = e.ErrorMessage;
                        }
                        queueError = true;
                        break;
                }

                lock (packetLock)
                {
                    // If our list contains the token then we can remove it
                    if (packetList.Contains(e.Token))
                    {
                        packetList.Remove(e.Token);
                    }
                }

                // tell the Remote Transfer Client to keep on trying
                return true;
            }
        }

        public class ClientRdRestoreReceive : ClientSimpleReceive
        {
            public ClientRdRestoreReceive(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : 
                base(processDescriptor, pipeDescriptor) { }
        }

        public class ServerSimpleReceive : ServerSideReceiver
        {
            protected long TotalTheoreticalReceivedBytes;
            protected long TotalRealReceivedBytes;

            protected readonly byte[] SizeBytes = new byte[4];

            public ServerSimpleReceive(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) :
                base(processDescriptor, pipeDescriptor)
            { }

            public override void Initialize()
            {
                TotalTheoreticalReceivedBytes = 0;
                TotalRealReceivedBytes = 0;

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialised filter");
            }

            public override long GetProgress()
            {
                return PipeDescriptor.ProgressTheoreticalBytes
                           ? TotalTheoreticalReceivedBytes
                           : TotalRealReceivedBytes;
            }

            protected override int DoWork()
            {
                // Read the buffer from the queue
                WorkingBuffer = InQueue.Dequeue();

                // We need to be able to respond to a null buffer sent from the client
                if (WorkingBuffer == null)
                {
                    FilterTrace(
                        MethodBase.GetCurrentMethod().Name,
                        "Received WorkingBuffer = null");

                    // That suggests the client has terminated - we should hold out for a graceful termination
                    BreakLoop = true;

                    return 0;
                }

                // Strip the sequence header from the received buffer
                var safeBuffer = new byte[WorkingBuffer.Length - 64];
                Buffer.BlockCopy(WorkingBuffer, 64, safeBuffer, 0, safeBuffer.Length);

                // Clean the data
                var size = BitConverter.ToInt32(safeBuffer, 4);

                // Queue the result in the outqueue
                OutQueue.Enqueue(safeBuffer);

                TotalTheoreticalReceivedBytes += size;
                TotalRealReceivedBytes += WorkingBuffer.Length;

                return WorkingBuffer.Length;
            }
        }

        public class ServerRdFullReceive : ServerSimpleReceive
        {
            public ServerRdFullReceive(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) :
                base(processDescriptor, pipeDescriptor) { }

            public override long GetProgress()
            {
                return PipeDescriptor.ProgressTheoreticalBytes
                           ? TotalTheoreticalReceivedBytes
                           : TotalRealReceivedBytes;
            }

            protected override int DoWork()
            {
                // Read the buffer from the queue
                WorkingBuffer = InQueue.Dequeue();

                // We need to be able to respond to a null buffer sent from the client
                if (WorkingBuffer == null)
                {
                    FilterTrace(
                        MethodBase.GetCurrentMethod().Name,
                        "Received WorkingBuffer = null");

                    // That suggests the client has terminated - we should hold out for a graceful termination
                    BreakLoop = true;

                    return 0;
                }

                var offset = 0;

                while (offset < WorkingBuffer.Length - 64)
                {
                    Buffer.BlockCopy(WorkingBuffer, 64 + offset, SizeBytes, 0, SizeBytes.Length);
                    var bufferSize = BitConverter.ToInt32(SizeBytes, 0);

                    Buffer.BlockCopy(WorkingBuffer, 64 + offset + 4, SizeBytes, 0, SizeBytes.Length);
                    var chunkSize = BitConverter.ToInt32(SizeBytes, 0);

                    Enforce.Condition((bufferSize >= 0) && (64L + offset + bufferSize + 12L <= WorkingBuffer.Length),
                                             "ALTERR_DATA_FILTER_758");

                    var safeBuffer = new byte[bufferSize + 12];

                    Buffer.BlockCopy(WorkingBuffer, 64 + offset, safeBuffer, 0, safeBuffer.Length);
                    OutQueue.Enqueue(safeBuffer);

                    offset += safeBuffer.Length;
                    TotalTheoreticalReceivedBytes += chunkSize;
                }

                TotalRealReceivedBytes += WorkingBuffer.Length;

                return WorkingBuffer.Length;
            }
        }

        public class ServerRdIncTransferReceiveDump : ServerRdFullReceive
        {
            public ServerRdIncTransferReceiveDump(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) :
                base(processDescriptor, pipeDescriptor) { }

            internal override void Cleanup()
            {
                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Entered filter cleanup...");

                // Pull out the byte count - we don't have access to the RD variables here
                ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated = TotalRealReceivedBytes;

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Cleanup complete. Set DumpChangesTreated as: " + ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated);

                base.Cleanup();
            }
        }
    }
}
