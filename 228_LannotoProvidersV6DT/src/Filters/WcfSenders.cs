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
using System.Threading;

namespace Lannoto.Providers.V6DT.Filters
{
    internal class WcfSenders
    {
        public class ClientSimpleSend : Filter
        {
            protected object PacketLock;
            protected SortedList<int, int> PacketList;
            protected volatile bool EncounteredError;
            protected string ErrorMessage;

            protected RemoteTransferClient RemoteTransferClient;

            protected long RunningOffset;

            private int internalOffset;
            private byte[] outputBuffer;
            private long totalBytesTransferred;
            private int sequenceId;

            private RemoteDataTransferSettings dtsUpload;

            public bool BreakPendingPacket;

            public ClientSimpleSend(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor)
            {
                BreakPendingPacket = false;
            }

            public override void Initialize()
            {
                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialising filter");

                dtsUpload = new RemoteDataTransferSettings
                {
                    BlockRetryCount = 10,
                    BlockRetryWait = 120000,
                    MaxDownloadBytesPerSecond = 0L,
                    MaxUploadBytesPerSecond = 0L,
                    VerifyEachBlock = false
                };

                var rtcd = ConnectionDetailsManager.GetPreconfiguredConnectionDetails(ConnectionDetailsManager.ConnectionDetailsType.WAN);
                rtcd.ServerAddress = ProcessDescriptor.WcfOptions.WanConnectionDetails.ServerAddress;
                rtcd.Port = ProcessDescriptor.WcfOptions.ServerBackupLocation.DataPort.ToString(CultureInfo.InvariantCulture);

                // Initialize Upload Channel
                RemoteTransferClient = new RemoteTransferClient(ProcessDescriptor.LogProvider,
                                                                DataUploaded,
                                                                null);
                RemoteTransferClient.Initialize(4, rtcd);

                // Initialize Filter Specific Variables Here
                totalBytesTransferred = 0L;

                PacketLock = new object();
                PacketList = new SortedList<int, int>();
                sequenceId = -1;
                EncounteredError = false;

                internalOffset = 0;
                RunningOffset = 0;
                outputBuffer = new byte[0x800000];

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialised");
            }

            /// <summary>
            /// We need to be able to clean up the filter when it is no longer required
            /// </summary>
            internal override void Cleanup()
            {
                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Entered filter cleanup...");

                // Close the remote transfer object
                if (RemoteTransferClient != null)
                {
                    RemoteTransferClient.CloseAndDispose();
                }

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Cleanup complete.");
            }

            public override long GetProgress()
            {
                return totalBytesTransferred;
            }

            private void AddHeader()
            {
                sequenceId++;
                var sequenceString = ProcessDescriptor.WcfOptions.FileId + "|" + sequenceId;
                var encoder = new UTF8Encoding();
                var header = encoder.GetBytes(sequenceString);
                Buffer.BlockCopy(header, 0, outputBuffer, 0, header.Length);
            }

            private int GetOldestPacket()
            {
                lock (PacketLock)
                {
                    return PacketList.Count > 0 ? PacketList.Keys[0] : int.MaxValue;
                }
            }

            private void TransmitData()
            {
                var tracemethod = MethodBase.GetCurrentMethod().Name;
                AddHeader();

                // Crop array to actual size
                var working = new byte[internalOffset + 64];
                Buffer.BlockCopy(outputBuffer, 0, working, 0, internalOffset + 64);

                // We need to make sure that we cap the number of packets that we send.
                // If we let it loose we'll end up allocating far too much memory all at once. 
                while ((GetOldestPacket() < (sequenceId - 20)) && (!EncounteredError && (!BreakLoop && (!BreakPendingPacket))))
                {
                    FilterTrace(tracemethod, "PAUSING TRANSMIT DUE TO " + PacketList.Count + " PACKETS NOT YET ACKNOWLEDGED");
                    Thread.Sleep(2000);
                }

                lock (PacketLock)
                {
                    PacketList.Add(sequenceId, internalOffset + 64);
                }

                if (sequenceId == 0)
                {
                    FilterTrace(tracemethod, "Sending first packet");
                }

                // Loop until we manage to send the data, or we run out of retries!
                if (!RemoteTransferClient.UploadData(sequenceId, working, dtsUpload, out ErrorMessage))
                {
                    EncounteredError = true;
                    return;
                }

                // Prep for next READ
                internalOffset = 0;
            }

            protected virtual void HandleFragment(bool finalTail)
            {
                // If the data queue is completed, we'll send the data and finish
                if (finalTail)
                {
                    if (internalOffset != 0)
                    {
                        TransmitData();
                    }
                }
                else
                {
                    // We need a protection mechanism to avoid the condition where we have a chunk size and buffer size discrepancy
                    // as this mush result in a protocol violation in some older versions of Lannoto.
                    var blockSize = BitConverter.ToInt32(WorkingBuffer, 0);
                    Enforce.Condition((WorkingBuffer.Length == (blockSize + 8)) || (WorkingBuffer.Length == (blockSize + 12)),
                                             "ALTERR_DATA_FILTER_759|^|" + PipeDescriptor.FilesToOpen.Source + "|^|Buffer length = " + WorkingBuffer.Length + ", header size = " + BitConverter.ToInt32(WorkingBuffer, 0));

                    // Add our working buffer to the buffer we'll send later
                    Buffer.BlockCopy(WorkingBuffer, 0, outputBuffer, internalOffset + 64, WorkingBuffer.Length);
                    internalOffset = internalOffset + WorkingBuffer.Length;

                    // When we average roughly 2.1MB, we can send it
                    if (internalOffset >= 0x200000)
                    {
                        TransmitData();
                    }
                }
            }

            protected override int DoWork()
            {
                var retVal = 0;

                // Gather the data from the queue
                if (!EncounteredError)
                {
                    WorkingBuffer = InQueue.Dequeue();
                }

                // If we are dealing with a null working buffer, then we are at the end of file.
                if (!EncounteredError && (WorkingBuffer != null))
                {
                    // First update the progress information

                    RunningOffset += WorkingBuffer.Length;
                    // Build the next buffer based on its content
                    HandleFragment(false);

                    retVal = WorkingBuffer.Length;
                }
                else
                {
                    if (!EncounteredError)
                    {
                        // If we've completed the loop, we should throw out the tosser
                        HandleFragment(true);
                    }
                    else
                    {
                        // Remove the callback so that the Remote Transfer Object can shutdown cleanly
                        RemoteTransferClient.SetDataUploadedFunc(null);

                        // We may need a little extra time for them to shut down
                        Thread.Sleep(1000);

                        if (ErrorMessage.StartsWith("ALTERR_UPLOAD_NONRETRYABLE_999"))
                        {
                            Exception exceptionToThrowFurther = null;
                            try
                            {
                                // Build Exception List and throw
                                var errorMsg = new ErrorMessage();
                                var errors = ErrorMessageHandler.ConvertFromBase64String(ErrorMessage.Substring(ErrorMessage.IndexOf("|^|", StringComparison.Ordinal) + 3));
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

                            throw new Exception("ALTERR_DATA_FILTER_760", exceptionToThrowFurther);
                        }


                        throw new Exception("ALTERR_DATA_FILTER_761", new Exception(ErrorMessage));
                    }

                    lock (PacketLock)
                    {
                        // If the queue has been closed it is possible that
                        // we don't need to wait for the outstanding results
                        if (PacketList.Count == 0)
                        {
                            BreakLoop = true;
                        }
                    }
                }

                return retVal;
            }

            private bool DataUploaded(RemoteDataTransferUploadEventArgs e)
            {
                lock (PacketLock)
                {
                    if (e.Error)
                    {
                        ErrorMessage = e.ErrorMessage;
                        FilterTrace(
                            MethodBase.GetCurrentMethod().Name,
                            "Encountered error: " + ErrorMessage);
                        EncounteredError = true;
                    }
                    else if (PacketList.ContainsKey(e.Token))
                    {
                        // Check that the number of bytes sent actually passed
                        if (e.BytesSent != PacketList[e.Token])
                        {
                            // Otherwise, we need to bail.
                            ErrorMessage = "ALTERR_DATA_FILTER_762|^|ID: " + e.Token;

                            EncounteredError = true;
                        }
                        else
                        {
                            totalBytesTransferred += e.BytesSent;
                            PacketList.Remove(e.Token);
                        }
                    }
                    else
                    {
                        // Otherwise, we need to bail.
                        ErrorMessage = "ALTERR_DATA_FILTER_763|^|ID: " + e.Token;

                        EncounteredError = true;
                    }

                    // tell the Remote Transfer Client to keep on trying
                    return true;
                }
            }
        }

        public class ClientRdFullSend : ClientSimpleSend
        {
            public ClientRdFullSend(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) :
                base(processDescriptor, pipeDescriptor) { }
        }

        public class ClientRdIncTransferSendDump : ClientSimpleSend
        {
            public ClientRdIncTransferSendDump(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) : 
                base(processDescriptor, pipeDescriptor) { }
        }

        public class ServerSimpleSend : Filter
        {
            private int sequenceId;
            private UTF8Encoding textConverter;

            private byte[] outputBuffer;
            private int internalOffset;
            private long totalSentBytes;

            public ServerSimpleSend(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
                : base(processDescriptor, pipeDescriptor) { }

            public override void Initialize()
            {
                sequenceId = -1;
                textConverter = new UTF8Encoding();

                outputBuffer = new byte[0x800000];
                internalOffset = 0;
                totalSentBytes = 0L;

                FilterTrace(
                    MethodBase.GetCurrentMethod().Name,
                    "Initialised filter");
            }

            public override long GetProgress()
            {
                return totalSentBytes;
            }

            public override bool CloseQueue(bool join)
            {
                // If the filter (easiest point to capture this is when we know that the Out flow is finished)
                // and we need to join the download queue for completion
                if (join)
                {
                    // Isolate this into a specific task.
                    ProcessDescriptor.WcfOptions.PushToClient.CloseDownloadQueue(ProcessDescriptor.WcfOptions.FileId);
                }

                return base.CloseQueue(join);
            }

            private void AddHeader()
            {
                // Increment the ids
                sequenceId++;

                // Pop this on the front of the buffer
                var header = textConverter.GetBytes(sequenceId.ToString());
                Buffer.BlockCopy(header, 0, outputBuffer, 0, header.Length);
            }

            private void TransmitData()
            {
                // Pop our sequence id onto the buffer
                AddHeader();

                // Crop array to actual size
                var working = new byte[internalOffset + 64];
                Buffer.BlockCopy(outputBuffer, 0, working, 0, internalOffset + 64);

                // Send this version of the buffer to the remote transfer framework at the client
                ProcessDescriptor.WcfOptions.PushToClient.EnqueueNewData(ProcessDescriptor.WcfOptions.FileId, working);

                // Prep for next read
                internalOffset = 0;
            }

            protected virtual void HandleFragment(bool finalTail)
            {
                // If the data queue is completed, we'll send the data and finish
                if (finalTail)
                {
                    if (internalOffset != 0)
                    {
                        TransmitData();
                    }
                }
                else
                {
                    // Add our working buffer to the buffer we'll send later
                    Buffer.BlockCopy(WorkingBuffer, 0, outputBuffer, internalOffset + 64, WorkingBuffer.Length);
                    internalOffset = internalOffset + WorkingBuffer.Length;
                    totalSentBytes = Math.Min((long) (this.ProcessDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText), totalSentBytes + 0x20000L);

                    // When we average roughly 2.1MB, we can send it
                    if (internalOffset >= 0x200000)
                    {
                        TransmitData();
                    }
                }

                return;
            }

            protected override int DoWork()
            {
                // First gather data from the data queue, we need to be able to know
                // when that data actually runs out.
                WorkingBuffer = InQueue.Dequeue();

                // If we are dealing with a null working buffer, then we are at the end of file.
                if (WorkingBuffer == null)
                {
                    HandleFragment(true);

                    // Terminate the entire loop
                    BreakLoop = true;

                    return 0;
                }
                else
                {
                    // Build the next buffer based on its content
                    HandleFragment(false);

                    // Return the working buffer length
                    return WorkingBuffer.Length;
                }
            }
        }

        public class ServerRdRestoreSend : ServerSimpleSend
        {
            public ServerRdRestoreSend(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor) :
                base(processDescriptor, pipeDescriptor) { }
        }
    }
}
