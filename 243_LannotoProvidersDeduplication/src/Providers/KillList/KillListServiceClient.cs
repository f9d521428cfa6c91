/*
 * Turns kill-list operations into request messages for a deduplication service and turns the
 * replies back into return values. Each operation checks that the service state is
 * StartedAndFunctional, builds a MessageTransmission with a matching payload, registers a pending
 * id in that operation's own field, and calls SendMessage with a deadline taken from
 * DedupClientKillListOperationTimeout. Replies arrive through HandleReceivedTransmission, which
 * dispatches on MessageType to a handler for that reply. The handler looks up the pending record
 * through the same field, copies the reply's values and ErrorMessage into it, and sets its
 * ResetEvent. Bulk adds and removals are split into batches of KillListServiceBatchSize, and the
 * delete-and-move operation loops over service-side batches until one comes back short.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Service;
using Lannoto.Providers.Deduplication.Service.KillList;
using KillBlockBatchDetails = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.KillBlockBatchDetails;
using KillBlockCollection = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.KillBlockCollection;
using PendingTransmission = Lannoto.Providers.Deduplication.Service.PendingTransmission;
using GetBlocksPendingTransmission = Lannoto.Providers.Deduplication.Service.PendingTransmission.GetBlocksPendingTransmission;
using GetSequenceNumberPendingTransmission = Lannoto.Providers.Deduplication.Service.PendingTransmission.GetSequenceNumberPendingTransmission;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;

namespace Lannoto.Providers.Deduplication.Providers.KillList
{
    /// <summary>
    /// Client to a Deduplication Kill List Service
    /// </summary>
    public class KillListServiceClient : DedupServiceClientBasic, IKillListService
    {
        /// <summary>
        /// There is one pending id per operation kind. The send path passes the field by ref to
        /// SetPendingGuid and SendMessage, and the matching response handler reads the same field
        /// to find the record to fill. Because each kind has a single field, a reply can only be
        /// matched to whichever request of that kind set the field last.
        /// </summary>
        private string pendingGetSequenceNoGuid;
        private string pendingKillListExceededGuid;
        private string pendingPutFullListGuid;
        private string pendingGetListGuid;
        private string pendingRemoveBlocksGuid;
        private string pendingDeleteAndMoveKillBlocksGuid;
        private string pendingUpdateVmSequenceNoGuid;
        private string pendingRemoveVmSequenceNoGuid;
        private string pendingGetActiveVmsGuid;
        private string pendingGetBlocksToKillForRdfGuid;
        private string pendingSaveKillListGuid;

        /// <summary>
        /// Hands all connection, identity, configuration and logging settings to the base class;
        /// only the pending-id fields are set here.
        /// </summary>
        public KillListServiceClient(string dedupServiceId, string addresses, int port, string jobId, string authenticationToken, Guid realmId, IConfigurationProvider cfg, ILogProvider logProvider = null) : base(dedupServiceId, addresses, port, jobId, authenticationToken, realmId, cfg, logProvider)
        {
            // Every pending field starts as the text of Guid.Empty and keeps it until its
            // operation first calls SetPendingGuid.
            pendingGetSequenceNoGuid = Guid.Empty.ToString();
            pendingKillListExceededGuid = Guid.Empty.ToString();
            pendingPutFullListGuid = Guid.Empty.ToString();
            pendingGetListGuid = Guid.Empty.ToString();
            pendingRemoveBlocksGuid = Guid.Empty.ToString();
            pendingDeleteAndMoveKillBlocksGuid = Guid.Empty.ToString();
            pendingUpdateVmSequenceNoGuid = Guid.Empty.ToString();
            pendingRemoveVmSequenceNoGuid = Guid.Empty.ToString();
            pendingGetActiveVmsGuid = Guid.Empty.ToString();
            pendingGetBlocksToKillForRdfGuid = Guid.Empty.ToString();
            pendingSaveKillListGuid = Guid.Empty.ToString();
        }

        /// <summary>
        /// Receives each reply from the service and routes it by MessageType. Each case casts
        /// MessagePayload to the response type paired with that message type, so a payload of any
        /// other type raises InvalidCastException at the cast. Eleven reply kinds are handled, one
        /// for each kind of request this class sends.
        /// </summary>
        protected override void HandleReceivedTransmission(MessageTransmission messageTransmission)
        {
            switch (messageTransmission.MessageType)
            {
                case MessageType.GetSequenceNoResponse:
                    {
                        HandleGetSequenceNumberResponse((GetSequenceNoResponse)messageTransmission.MessagePayload);
                        break;
                    }

                case MessageType.PutFullListResponse:
                    {
                        HandlePutFullListResponse((PutFullListResponse)messageTransmission.MessagePayload);
                        break;
                    }

                case MessageType.GetBlocksResponse:
                    {
                        HandleGetBlocksResponse((GetBlocksResponse)messageTransmission.MessagePayload);
                        break;
                    }

                case MessageType.RemoveKillBlocksResponse:
                    {
                        HandleRemoveBlocksResponse((RemoveKillBlocksResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.DeleteAndMoveKillBlocksResponse:
                    {
                        DeleteAndMoveKillBlocksResponse((DeleteAndMoveKillBlocksResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.UpdateVmSequenceNumberResponse:
                    {
                        HandleUpdateVmSequenceNoResponse((UpdateVmSequenceNumberResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.GetActiveVmsResponse:
                    {
                        HandleGetActiveVmsResponse((GetActiveVmsResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.GetBlocksToKillForRdfResponse:
                    {
                        HandleGetBlocksToKillForRdfResponse((GetBlocksToKillForRdfResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.KillListSizeExceededResponse:
                    {
                        HandleKillListSizeExceededResponse((KillListSizeExceededResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.RemoveVmSequenceNoResponse:
                    {
                        HandleRemoveVmSequenceNoResponse((RemoveVmSequenceNumberResponse)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.SaveKillListResponse:
                    {
                        SaveKillListDataResponse((SaveKillListResponse)messageTransmission.MessagePayload);
                        break;
                    }
                default:
                    {
                        // Any other message type is logged with its value and then raised as an
                        // exception, so an unknown reply never passes through without notice.
                        Log(MethodBase.GetCurrentMethod(), $"Received Message Type: {messageTransmission.MessageType} not supported");
                        throw new Exception("ALTERR_KILLLISTSERVICECLIENT_001");
                    }
            }
        }

        protected override void SafeSetWaitingTransmissions()
        {
        }

        #region Get Sequence Number

        /// <summary>
        /// Asks the service for the current and previous start sequence numbers of one VM in one
        /// cluster. Any failure is caught, logged and rethrown as one wrapping exception with the
        /// original as InnerException. This includes the not-functional state check below, so
        /// callers see the outer code with the state-check exception nested inside it.
        /// </summary>
        public SequenceNoDetails GetSequenceNumbers(string clusterId, string vmId)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                // Requests are sent only while the service reports StartedAndFunctional; in any
                // other state nothing is sent, and the call fails after logging the state.
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.GetSequenceNo,
                        MessagePayload = new GetSequenceNoTransmission()
                        {
                            ClusterId = clusterId,
                            VmId = vmId
                        }
                    };

                    // The pending id is set before sending, so the field already names this
                    // request when HandleGetSequenceNumberResponse reads it.
                    SetPendingGuid(ref pendingGetSequenceNoGuid);
                    // Each request gets a fresh deadline built from the kill-list operation
                    // timeout setting, so time spent on earlier requests does not shorten this
                    // one.
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    var response = SendMessage<GetSequenceNumberPendingTransmission>(mt, ref pendingGetSequenceNoGuid, deadLine);
                    // Both numbers come from the pending record that
                    // HandleGetSequenceNumberResponse filled from the reply's CurrentSequenceNo
                    // and PreviousSequenceNo.
                    return new SequenceNoDetails(){CurrentStartSequenceNo = response.CurrentSequenceNumber, PreviousStartSequenceNo = response.PreviousSequenceNumber};
                }

                Log(methodBase, $"Cannot get sequence number as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_003");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to get sequence number", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_004", e);
            }
        }

        /// <summary>
        /// Fills the sequence-number record found through pendingGetSequenceNoGuid with the reply's
        /// values and error text. All fields are written before ResetEvent.Set, so they are in
        /// place when the event is signalled.
        /// </summary>
        private void HandleGetSequenceNumberResponse(GetSequenceNoResponse response)
        {
            // The cast assumes the record registered under this id is the
            // GetSequenceNumberPendingTransmission type that GetSequenceNumbers asked SendMessage
            // for.
            var pT = (GetSequenceNumberPendingTransmission)GetPendingTransmission(pendingGetSequenceNoGuid);
            pT.CurrentSequenceNumber = response.CurrentSequenceNo;
            pT.PreviousSequenceNumber = response.PreviousSequenceNo;
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion Get Sequence Number

        #region Kill List Size Exceeded

        /// <summary>
        /// Asks the service whether the kill list has exceeded its cap and returns the reply's
        /// CappingExceeded flag; the request payload carries no parameters. State-check and send
        /// failures are wrapped under one outer code, as in GetSequenceNumbers.
        /// </summary>
        public bool KillListSizeExceeded()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.KillListSizeExceeded,
                        MessagePayload = new KillListSizeExceededTransmission()
                    };

                    SetPendingGuid(ref pendingKillListExceededGuid);
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    return SendMessage<PendingTransmission.KillListSizeExceededPendingTransmission>(mt, ref pendingKillListExceededGuid, deadLine).CappingExceeded;
                }

                Log(methodBase, $"Cannot get kill list size exceeded as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_026");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to get kill list size exceeded", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_027", e);
            }
        }

        /// <summary>
        /// Copies CappingExceeded and ErrorMessage onto the record found through
        /// pendingKillListExceededGuid before setting its ResetEvent.
        /// </summary>
        private void HandleKillListSizeExceededResponse(KillListSizeExceededResponse response)
        {
            var pT = (PendingTransmission.KillListSizeExceededPendingTransmission)GetPendingTransmission(pendingKillListExceededGuid);
            pT.CappingExceeded = response.CappingExceeded;
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion Kill List Size Exceeded

        #region Put Kill List Setup

        /// <summary>
        /// Streams the given blocks to the service in batches and returns how many blocks were read
        /// from the sequence. Batches go out in order, one request at a time. Any failure stops the
        /// loop and is rethrown wrapped; batches sent before the failure stay sent, since nothing
        /// here removes them. Elapsed time is logged in finally whether or not the call failed,
        /// while the closing count is logged only on success.
        /// </summary>
        public long AddToKillList(IEnumerable<KillBlock> coll)
        {
            var mBase = MethodBase.GetCurrentMethod();
            Log(mBase, "Putting blocks to kill list service");
            // With a batch size of 1000 and 2,500 blocks, requests of 1000, 1000 and 500 blocks
            // are sent and 2500 is returned. An empty sequence sends nothing and returns 0.
            var batchSize = configurationProvider.KillListServiceBatchSize;
            long batchCount = 0;
            var batchToSend = new List<KillBlock>();

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                foreach (KillBlock kb in coll)
                {
                    batchToSend.Add(kb);
                    batchCount++;

                    // A batch is flushed as soon as it reaches the size. With a size of zero or
                    // less this test is true after every add, so each block goes out in its own
                    // request.
                    if (batchToSend.Count >= batchSize)
                    {
                        // The argument's static type is List<KillBlock>, so overload resolution
                        // picks the more specific private IList overload rather than this public
                        // IEnumerable method. If the variable were typed as IEnumerable, this call
                        // would recurse into itself.
                        AddToKillList(batchToSend);
                        // The same list is reused for the next batch and is cleared only after the
                        // send for the current batch has returned.
                        batchToSend.Clear();
                    }
                }

                //process batch count with remainder from batch
                if (batchToSend.Count > 0)
                {
                    // Sends the final partial batch. When the count is an exact multiple of the
                    // batch size the list is empty here, and no extra request is made.
                    AddToKillList(batchToSend);
                }
            }
            catch (Exception e)
            {
                // Wraps every failure under one code, including the not-functional state error
                // thrown by the private overload.
                Log(mBase, "Failed while putting kill list", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_005", e);
            }
            finally
            {
                stopwatch.Stop();
                Log(mBase, "TotalTime: " + stopwatch.Elapsed.FormatTimeSpanAsHumanReadable());
            }
            Log(mBase, $"Finished putting {batchCount } blocks to kill list service");
            return batchCount;
        }

        /// <summary>
        /// Sends one batch as a PutFullList message. It has no try/catch of its own, so its
        /// state-check exception and any send failure reach the public method's catch.
        /// </summary>
        private void AddToKillList(IList<KillBlock> batchToSend)
        {
            if (ServiceState == DedupServiceState.StartedAndFunctional)
            {
                MessageTransmission mt = new MessageTransmission()
                {
                    MessageType = MessageType.PutFullList,
                    MessagePayload = new PutFullListTransmission()
                    {
                        Blocks = batchToSend
                    }
                };

                SetPendingGuid(ref pendingPutFullListGuid);
                var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                // The generic PendingTransmission type is enough here because the reply carries
                // only an error message; the returned record is not read.
                SendMessage<PendingTransmission.PendingTransmission>(mt, ref pendingPutFullListGuid, deadLine);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod(), $"Cannot put list as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_007");
            }
        }

        /// <summary>
        /// A put reply carries only ErrorMessage, which is copied onto the record found through
        /// pendingPutFullListGuid before its ResetEvent is set.
        /// </summary>
        private void HandlePutFullListResponse(PutFullListResponse response)
        {
            var pT = GetPendingTransmission(pendingPutFullListGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }

        #endregion Put Kill List Setup

        #region Get Kill List

        /// <summary>
        /// Fetches one page of kill blocks for the given start and maximum sequence numbers, using
        /// the batch size and start index from batchDetails. The reply's NextStartIndex is returned
        /// with the blocks. This method keeps no paging state, so any further paging depends on the
        /// caller passing that index back in.
        /// </summary>
        public KillBlockCollection GetBlocks(long startSeqNo, long maxSeqNo, KillBlockBatchDetails batchDetails)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.GetBlocks,
                        MessagePayload = new GetBlocksTransmission()
                        {
                            MaxSequenceNo = maxSeqNo,
                            StartSequenceNo = startSeqNo,
                            BatchSize = batchDetails.BatchSize,
                            StartIndex = batchDetails.StartIndex
                        }
                    };

                    SetPendingGuid(ref pendingGetListGuid);
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    GetBlocksPendingTransmission response = SendMessage<GetBlocksPendingTransmission>(mt, ref pendingGetListGuid, deadLine);
                    // Blocks and NextStartIndex come from the record that HandleGetBlocksResponse
                    // filled; batchDetails is read but never updated.
                    return new KillBlockCollection(){KillBlocks = response.Blocks, NextStartIndex = response.NextStartIndex};
                }

                Log(methodBase, $"Cannot get blocks as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_009");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to get sequence number", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_010", e);
            }
        }

        /// <summary>
        /// Copies ErrorMessage, NextStartIndex and Blocks onto the record found through
        /// pendingGetListGuid, then sets ResetEvent.
        /// </summary>
        private void HandleGetBlocksResponse(GetBlocksResponse response)
        {
            var pT = (PendingTransmission.GetBlocksPendingTransmission)GetPendingTransmission(pendingGetListGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.NextStartIndex = response.NextStartIndex;
            pT.Blocks = response.Blocks;
            pT.ResetEvent.Set();
        }
        #endregion Get Kill List

        #region Remove Blocks from Kill List

        /// <summary>
        /// Wraps a single block in a one-item list and takes the batched path, so it goes out as
        /// one RemoveKillBlocks request and failures are wrapped the usual way.
        /// </summary>
        public void RemoveBlock(KillBlock block)
        {
            RemoveBlocks(new List<KillBlock>(){block});
        }

        /// <summary>
        /// Removes blocks from the service's kill list in batches of KillListServiceBatchSize, with
        /// the same batching rules as AddToKillList. Full batches are flushed as they fill, a final
        /// partial batch is sent at the end, and an empty sequence sends nothing. Unlike
        /// AddToKillList, it returns nothing and logs no elapsed time.
        /// </summary>
        public void RemoveBlocks(IEnumerable<KillBlock> coll)
        {
            var mBase = MethodBase.GetCurrentMethod();
            Log(mBase, "Removing blocks from kill list service");
            var batchSize = configurationProvider.KillListServiceBatchSize;
            long batchCount = 0;
            var batchToSend = new List<KillBlock>();
            try
            {
                foreach (KillBlock kb in coll)
                {
                    batchToSend.Add(kb);
                    batchCount++;

                    if (batchToSend.Count >= batchSize)
                    {
                        // Binds to the private IList overload because the argument is a
                        // List<KillBlock>, which is more specific than IEnumerable; this is what
                        // keeps the call from recursing.
                        RemoveBlocks(batchToSend);
                        batchToSend.Clear();
                    }
                }

                //process batch count with remainder from batch
                if (batchToSend.Count > 0)
                {
                    // Sends whatever is left after the loop. For example, with a batch size of
                    // 1000 and 3,200 blocks, three full batches go out in the loop and these last
                    // 200 go out here.
                    RemoveBlocks(batchToSend);
                }
            }
            catch (Exception e)
            {
                // A failure in any batch, including the private overload's state error, ends the
                // whole removal; blocks removed by earlier batches are not restored.
                Log(mBase, "Failed while removing blocks from kill list", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_012", e);
            }
            Log(mBase, $"Finished removing blocks to from service: {batchCount}");
        }

        /// <summary>
        /// Sends one RemoveKillBlocks request for this batch. The reply reports only an error
        /// message, so the generic pending record type is used and its result is ignored.
        /// </summary>
        private void RemoveBlocks(IList<KillBlock> batchToSend)
        {
            if (ServiceState == DedupServiceState.StartedAndFunctional)
            {
                MessageTransmission mt = new MessageTransmission()
                {
                    MessageType = MessageType.RemoveKillBlocks,
                    MessagePayload = new RemoveKillBlocksTransmission()
                    {
                        Blocks = batchToSend
                    }
                };

                SetPendingGuid(ref pendingRemoveBlocksGuid);
                var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                SendMessage<PendingTransmission.PendingTransmission>(mt, ref pendingRemoveBlocksGuid, deadLine);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod(), $"Cannot remove blocks as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_014");
            }
        }

        /// <summary>
        /// Copies ErrorMessage onto the record found through pendingRemoveBlocksGuid and sets its
        /// ResetEvent.
        /// </summary>
        private void HandleRemoveBlocksResponse(RemoveKillBlocksResponse response)
        {
            var pT = GetPendingTransmission(pendingRemoveBlocksGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion Remove Blocks from Kill List

        #region Delete and Move Kill Blocks

        /// <summary>
        /// Drives a service-side delete-and-move pass batch by batch and returns the total number
        /// of blocks the service reported as moved. Each request sends the start index and sequence
        /// number returned by the previous reply, beginning from 0 and 0. The position is therefore
        /// carried from reply to request inside this loop rather than kept in the client between
        /// calls. Elapsed time is logged in finally, even on failure.
        /// </summary>
        public long DeleteAndMoveKillBlocks()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            Log(methodBase, "Starting Delete and Move Kill Blocks");

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // The loop continues while a batch moves at least batchSize blocks. With a size of
                // 1000 and batches moving 1000, 1000 and 300, three requests are sent and 2300 is
                // returned. If a full batch is the last work, one more request follows and ends
                // the loop by reporting fewer moved.
                var batchSize = configurationProvider.KillListServiceBatchSize;
                long startIndex = 0;
                long sequenceNo = 0;
                long totalMoveCount = 0;
                long lastBatchMoveCount;

                // The first progress deadline uses a zero span, and each replacement lasts five
                // minutes. A progress line with the running total is written whenever the current
                // deadline has expired.
                var logDeadLine = new Deadline(TimeSpan.Zero);

                do
                {
                    //send an update log every 5 mins incase of long running 
                    if (logDeadLine.Expired)
                    {
                        Log(methodBase, "Delete and Move Kill Blocks running. Moved " + totalMoveCount.ToString("N0") + " blocks");
                        logDeadLine = new Deadline(TimeSpan.FromMinutes(5.0d));    
                    }
                    
                    long thisStartIndex;
                    long thisSequenceNo;
                    // Each call returns the moved count and, through its out parameters, the start
                    // index and sequence number to use for the next request.
                    var lastBatchMoveCountLong = DeleteAndMoveKillBlocks(startIndex, batchSize, sequenceNo, out thisStartIndex, out thisSequenceNo);
                    lastBatchMoveCount = lastBatchMoveCountLong;
                    totalMoveCount += lastBatchMoveCount;
                    // If these were not updated, every request would send the same index and
                    // sequence number as the first one.
                    startIndex = thisStartIndex;
                    sequenceNo = thisSequenceNo;
                    
                } while (lastBatchMoveCount >= batchSize);

                Log(methodBase, "Delete and Move Kill Blocks complete. Moved " + totalMoveCount.ToString("N0") + " blocks");
                return totalMoveCount;
            }
            catch (Exception e)
            {
                // A failure in any batch ends the loop, and the running total is lost because
                // nothing is returned on this path.
                Log(methodBase, "Failed to delete and kill blocks", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_017", e);
            }
            finally
            {
                stopwatch.Stop();
                Log(methodBase, "TotalTime: " + stopwatch.Elapsed.FormatTimeSpanAsHumanReadable());
            }
        }

        /// <summary>
        /// Sends one DeleteAndMoveKillBlocks request and unpacks the reply. The moved count is
        /// returned, while NextStartIndex and CalculatedSequenceNumber are passed out for the next
        /// request. The out parameters are assigned only on the success path; the other path
        /// throws.
        /// </summary>
        private long DeleteAndMoveKillBlocks(long startIndex, long batchSize, long currentSequenceNo, out long nextStartIndex, out long calculatedSequenceNo)
        {
            if (ServiceState == DedupServiceState.StartedAndFunctional)
            {
                MessageTransmission mt = new MessageTransmission()
                {
                    MessageType = MessageType.DeleteAndMoveKillBlocks,
                    MessagePayload = new DeleteAndMoveKillBlocksTransmission()
                    {
                        BatchSize = batchSize,
                        StartIndex = startIndex,
                        SequenceNo = currentSequenceNo
                    }
                };

                SetPendingGuid(ref pendingDeleteAndMoveKillBlocksGuid);
                var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                PendingTransmission.DeleteAndMoveKillBlocksPendingTransmission response = SendMessage<PendingTransmission.DeleteAndMoveKillBlocksPendingTransmission>(mt, ref pendingDeleteAndMoveKillBlocksGuid, deadLine);
                nextStartIndex = response.NextStartIndex;
                calculatedSequenceNo = response.CalculatedSequenceNumber;
                return response.MovedBlocks;
            }

            Log(MethodBase.GetCurrentMethod(), $"Cannot delete and move kill blocks as Service State is {ServiceState}");
            throw new Exception("ALTERR_KILLLISTSERVICECLIENT_016");
        }

        /// <summary>
        /// Copies ErrorMessage, NextStartIndex, MovedBlocks and CalculatedSequenceNumber onto the
        /// record found through pendingDeleteAndMoveKillBlocksGuid, then sets ResetEvent.
        /// </summary>
        private void DeleteAndMoveKillBlocksResponse(DeleteAndMoveKillBlocksResponse response)
        {
            var pT = (PendingTransmission.DeleteAndMoveKillBlocksPendingTransmission)GetPendingTransmission(pendingDeleteAndMoveKillBlocksGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.NextStartIndex = response.NextStartIndex;
            pT.MovedBlocks = response.MovedBlocks;
            pT.CalculatedSequenceNumber = response.CalculatedSequenceNumber;
            pT.ResetEvent.Set();
        }
        #endregion Delete and Move Kill Blocks

        #region Get Blocks To Kill For RDF

        /// <summary>
        /// Fetches one page of blocks to kill for the given rdfId, paged by the size and start
        /// index in batchDetails as in GetBlocks, and returns the blocks with the reply's
        /// NextStartIndex. Failures, including the state check, are logged and rethrown wrapped.
        /// </summary>
        public KillBlockCollection GetBlocksToKillForRdf(int rdfId, KillBlockBatchDetails batchDetails)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.GetBlocksToKillForRdf,
                        MessagePayload = new GetBlocksToKillForRdfTransmission()
                        {
                            RdfId = rdfId,
                            BatchSize = batchDetails.BatchSize,
                            StartIndex = batchDetails.StartIndex
                        }
                    };

                    SetPendingGuid(ref pendingGetBlocksToKillForRdfGuid);
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    PendingTransmission.GetBlocksToKillForRdfPendingTransmission response = SendMessage<PendingTransmission.GetBlocksToKillForRdfPendingTransmission>(mt, ref pendingGetBlocksToKillForRdfGuid, deadLine);
                    return new KillBlockCollection(){KillBlocks = response.Blocks, NextStartIndex = response.NextStartIndex};
                }

                Log(methodBase, $"Cannot get blocks to kill for Rdf as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_024");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to get blocks to kill for Rdf", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_025", e);
            }
        }

        /// <summary>
        /// Copies ErrorMessage, NextStartIndex and Blocks onto the record found through
        /// pendingGetBlocksToKillForRdfGuid before setting ResetEvent.
        /// </summary>
        private void HandleGetBlocksToKillForRdfResponse(GetBlocksToKillForRdfResponse response)
        {
            var pT = (PendingTransmission.GetBlocksToKillForRdfPendingTransmission)GetPendingTransmission(pendingGetBlocksToKillForRdfGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.NextStartIndex = response.NextStartIndex;
            pT.Blocks = response.Blocks;
            pT.ResetEvent.Set();
        }
        #endregion Get Blocks To Kill For RDF

        #region Update Vm Sequence Number

        /// <summary>
        /// Sends a sequence number for one VM in one cluster. Unlike the wrapped public methods
        /// here, it has no try/catch, so the state-check exception and anything SendMessage throws
        /// reach the caller unwrapped.
        /// </summary>
        public void UpdateVmSequenceNumber(string clusterId, string vmId, long seqId)
        {
            if (ServiceState == DedupServiceState.StartedAndFunctional)
            {
                MessageTransmission mt = new MessageTransmission()
                {
                    MessageType = MessageType.UpdateVmSequenceNumber,
                    MessagePayload = new UpdateVmSequenceNumberTransmission()
                    {
                        ClusterId = clusterId,
                        VmId= vmId,
                        SequenceNo = seqId
                    }
                };

                SetPendingGuid(ref pendingUpdateVmSequenceNoGuid);
                var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                // The reply carries only an error message, so the generic pending record is used
                // and its result is not read.
                SendMessage<PendingTransmission.PendingTransmission>(mt, ref pendingUpdateVmSequenceNoGuid, deadLine);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod(), $"Cannot update vm sequence number as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_019");
            }
        }

        /// <summary>
        /// Copies ErrorMessage onto the record found through pendingUpdateVmSequenceNoGuid and sets
        /// its ResetEvent.
        /// </summary>
        private void HandleUpdateVmSequenceNoResponse(UpdateVmSequenceNumberResponse response)
        {
            var pT = GetPendingTransmission(pendingUpdateVmSequenceNoGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion

        #region Remove VmSequenceNumber

        /// <summary>
        /// Sends a RemoveVmSequenceNo request for one VM in one cluster. As with
        /// UpdateVmSequenceNumber, failures are not caught or wrapped here.
        /// </summary>
        public void RemoveVmSequenceNumber(string clusterId, string vmId)
        {
            if (ServiceState == DedupServiceState.StartedAndFunctional)
            {
                MessageTransmission mt = new MessageTransmission()
                {
                    MessageType = MessageType.RemoveVmSequenceNo,
                    MessagePayload = new RemoveVmSequenceNumberTransmission()
                    {
                        ClusterId = clusterId,
                    VmId = vmId
                    }
                };

                SetPendingGuid(ref pendingRemoveVmSequenceNoGuid);
                var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                SendMessage<PendingTransmission.PendingTransmission>(mt, ref pendingRemoveVmSequenceNoGuid, deadLine);
            }
            else
            {
                Log(MethodBase.GetCurrentMethod(), $"Cannot remove vm sequence number as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_028");
            }
        }

        /// <summary>
        /// Copies ErrorMessage onto the record found through pendingRemoveVmSequenceNoGuid and sets
        /// its ResetEvent.
        /// </summary>
        private void HandleRemoveVmSequenceNoResponse(RemoveVmSequenceNumberResponse response)
        {
            var pT = GetPendingTransmission(pendingRemoveVmSequenceNoGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion

        #region Get Active VMs

        /// <summary>
        /// Asks for the VMs active within the given span and returns the list of string pairs held
        /// by the pending record directly, with no filtering here. State-check and send failures
        /// are caught and rethrown under one outer code.
        /// </summary>
        public IList<LannotoTuple<string, string>> GetActiveVms(TimeSpan activeSince)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.GetActiveVms,
                        MessagePayload = new GetActiveVmsTransmission()
                        {
                            ActiveSince = activeSince
                        }
                    };

                    SetPendingGuid(ref pendingGetActiveVmsGuid);
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    PendingTransmission.GetActiveVmsPendingTransmission response = SendMessage<PendingTransmission.GetActiveVmsPendingTransmission>(mt, ref pendingGetActiveVmsGuid, deadLine);

                    return response.ActiveVms;
                }

                Log(methodBase, $"Cannot get active Vms as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_021");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to delete and kill blocks", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_022", e);
            }
        }

        /// <summary>
        /// Copies ErrorMessage and ActiveVms onto the record found through pendingGetActiveVmsGuid,
        /// then sets ResetEvent.
        /// </summary>
        private void HandleGetActiveVmsResponse(GetActiveVmsResponse response)
        {
            var pT = (PendingTransmission.GetActiveVmsPendingTransmission)GetPendingTransmission(pendingGetActiveVmsGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ActiveVms = response.ActiveVms;
            pT.ResetEvent.Set();
        }
        #endregion Get Active VMs

        #region Save Kill List

        /// <summary>
        /// Sends a parameterless SaveKillList request and returns once SendMessage has returned.
        /// The state check and any send failure are wrapped under one outer code.
        /// </summary>
        public void SaveKillListData()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission mt = new MessageTransmission()
                    {
                        MessageType = MessageType.SaveKillList,
                        MessagePayload = new SaveKillListTransmission()
                    };

                    SetPendingGuid(ref pendingSaveKillListGuid);
                    var deadLine = new Deadline(configurationProvider.DedupClientKillListOperationTimeout);

                    // Only the error-message reply is expected, so the generic pending record type
                    // is used and its result ignored.
                    SendMessage<PendingTransmission.PendingTransmission>(mt, ref pendingSaveKillListGuid, deadLine);
                    return;
                }

                Log(methodBase, $"Cannot save kill list data as Service State is {ServiceState}");
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_029");
            }
            catch (Exception e)
            {
                Log(methodBase, "Failed to save kill list data", e);
                throw new Exception("ALTERR_KILLLISTSERVICECLIENT_030", e);
            }
        }

        /// <summary>
        /// Copies ErrorMessage onto the record found through pendingSaveKillListGuid and sets its
        /// ResetEvent.
        /// </summary>
        private void SaveKillListDataResponse(SaveKillListResponse response)
        {
            var pT = GetPendingTransmission(pendingSaveKillListGuid);
            pT.ErrorMessage = response.ErrorMessage;
            pT.ResetEvent.Set();
        }
        #endregion
    }
}
