/*
 * Turns dedup operations into request messages for a dedup service and, for calls that need an
 * answer, blocks until the matching response arrives or a deadline passes. Each public request
 * method checks ServiceState, builds a MessageTransmission and puts it on TransmissionsQueue.
 * Incoming messages come back through HandleReceivedTransmission, which routes them by MessageType
 * to a handler that stores the result and signals an AutoResetEvent. Lookups and rebuild-status
 * checks are matched to their callers through dictionaries keyed by checksum or by a fresh GUID,
 * each locked on the dictionary itself. Untrack and hash-db unload each use one shared event and
 * one error field. Most request methods log failures and rethrow them wrapped in an ALTERR-coded
 * exception.
 */
using Lannoto.Providers.Deduplication.Service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class DedupServiceClient : DedupServiceClientBasic, IDedupService
    {
        /// <summary>
        /// Result slot for UnloadHashDb. UnloadHashDb presets it to an error code, and the response
        /// handler overwrites it with the service's ErrorMessage. A null or empty value after the
        /// wake-up means success.
        /// </summary>
        private string UnloadHashDbErrorMessage;
        /// <summary>
        /// Result slot for UntrackBlocksExact, used the same way as UnloadHashDbErrorMessage:
        /// preset to a code before sending and replaced by the response's ErrorMessage.
        /// </summary>
        private string UntrackBlocksErrorMessage;

        /// <summary>
        /// One event shared by all UnloadHashDb calls. It carries no request key, so the next
        /// UnloadHashDbResponse wakes whichever caller is waiting.
        /// </summary>
        private AutoResetEvent UnloadHashDbAutoResetEvent { get; set; }
        /// <summary>
        /// One event shared by all UntrackBlocksExact calls. Like the unload event, it is not tied
        /// to a particular request.
        /// </summary>
        public AutoResetEvent UntrackBlocksAutoResetEvent { get; set; }
        /// <summary>
        /// Pending rebuild-status requests keyed by the GUID string sent in the request. Every read
        /// and write locks this dictionary because callers and the response handler touch it.
        /// </summary>
        private readonly Dictionary<string, PendingCheckRealmRebuildRequired> pendingCheckRealmRebuilds;

        /// <summary>
        /// All events start unsignalled, so a WaitOne blocks until a handler or
        /// SafeSetWaitingTransmissions sets them.
        /// </summary>
        public DedupServiceClient(string dedupServiceId, string addresses, int port, string jobId, string authenticationToken, Guid realmId, IConfigurationProvider cfg,ILogProvider logProvider = null)
            : base(dedupServiceId, addresses, port, jobId, authenticationToken, realmId,cfg,logProvider)
        {
            UntrackBlocksAutoResetEvent = new AutoResetEvent(false);
            UnloadHashDbAutoResetEvent = new AutoResetEvent(false);
            pendingCheckRealmRebuilds = new Dictionary<string, PendingCheckRealmRebuildRequired>();
            // RebuildRealmResetEvent is not declared in this class but is created here.
            // SafeSetWaitingTransmissions signals it.
            RebuildRealmResetEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Dispatches a received message to its handler by MessageType. Each case casts
        /// MessagePayload to the type expected for that message, so a payload of another type
        /// throws InvalidCastException here.
        /// </summary>
        protected override void HandleReceivedTransmission(MessageTransmission messageTransmission)
        {
            switch (messageTransmission.MessageType)
            {
                case MessageType.LookupBlockReceive:
                    {
                        HandleLookupBlockReceived((LookupBlockReceiveTransmission)messageTransmission.MessagePayload);
                        break;
                    }
                case MessageType.UntrackExactResponse:
                    {
                        HandleUntrackBlocksReceived((UntrackBlockExactResponseTransmission)messageTransmission.MessagePayload);
                        break;
                    }

                case MessageType.CheckRealmRebuildStatusResponse:
                    HandleCheckRealmRebuildReceived((CheckRealmRebuildStatusReceive)messageTransmission.MessagePayload);
                    break;
                case MessageType.UnloadHashDbResponse:
                    HandleUnloadHashDbReceived((UnloadHashDbResponse)messageTransmission.MessagePayload);
                    break;
                // Unknown message types are logged and raised as ALTERR_DEDUPSERVICECLIENT_015
                // rather than ignored.
                default:
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Received Message Type: {0} not supported", messageTransmission.MessageType), null);
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_015");
                    }
            }
        }

        /// <summary>
        /// Wakes every caller blocked on a rebuild-status check. A woken CheckRealmRebuildStatus
        /// still finds its entry with RebuildState null, so it throws
        /// ALTERR_DEDUPSERVICECLIENT_019, wrapped in _020, instead of waiting out its deadline.
        /// </summary>
        protected override void SafeSetWaitingTransmissions()
        {
            SafeSet(RebuildRealmResetEvent, "RebuildRealmResetEvent");

            lock (pendingCheckRealmRebuilds)
            {
                foreach (var pendingCheck in pendingCheckRealmRebuilds)
                {
                    SafeSet(pendingCheck.Value.AutoResetEvent, "pendingCheckRealmRebuilds");
                }
            }
        }

        /// <summary>
        /// Asks the service whether a block is already known and copies the answer back into the
        /// same BlockDedup. The request is keyed by the Base64 form of the plaintext checksum, so a
        /// second lookup of the same checksum while one is pending fails at Dictionary.Add. Every
        /// failure, including the state check, the duplicate key and the timeout, reaches the
        /// caller as ALTERR_DEDUPSERVICECLIENT_006 with the cause as inner exception.
        /// </summary>
        public void LookupBlock(BlockDedup block)
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    Log(currentMethodBase, string.Format("Block not looked up as Service State is {0}", ServiceState), null);
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_004");
                }

                // This string must match the key HandleLookupBlockReceived builds from the
                // response's checksum, or the answer cannot be paired with this request.
                string checksum = Convert.ToBase64String(block.PlaintextChecksum);

                var pendingLookup = new PendingLookup { OriginalDedupBlock = block, AutoResetEvent = new AutoResetEvent(false) };

                // The entry must be registered before the request is enqueued, so that a fast
                // response always finds it.
                lock (PendingLookups)
                {
                    PendingLookups.Add(checksum, pendingLookup);
                }

                MessageTransmission transmission = new MessageTransmission
                {
                    MessageType = MessageType.LookupBlockSend,
                    MessagePayload = new LookupBlockSendTransmission()
                    {
                        PlaintextChecksum = block.PlaintextChecksum,
                        PlainTextLength = block.PlaintextLength
                    }
                };

                // The same Deadline is handed to both the enqueue and the wait below, so both
                // steps share one time budget.
                var timeout = new Deadline(configurationProvider.DedupClientLookupBlockTimeout);
                try
                {
                    TransmissionsQueue.Enqueue(transmission, timeout);
                }
                catch
                {
                    // If enqueueing fails, no response can come, so the entry is removed and its
                    // event closed before the error is rethrown.
                    lock (PendingLookups)
                    {
                        PendingLookups.Remove(checksum);
                        pendingLookup.AutoResetEvent.Close();
                    }
                    throw;
                }

                bool autoEventNoTimeout = pendingLookup.AutoResetEvent.WaitOne(timeout);

                // The event is closed and the entry removed inside the lock the handler also
                // takes. A response then either signalled before this point or arrives later,
                // finds no entry, and returns without touching the closed event.
                lock (PendingLookups)
                {
                    pendingLookup.AutoResetEvent.Close();
                    // Only code holding the same lock removes entries, so a missing key here means
                    // the entry was removed outside this call.
                    if (!(PendingLookups.TryGetValue(checksum, out PendingLookup entry)))
                    {
                        Log(currentMethodBase, string.Concat("Key with Checksum ", checksum, " not found in pending lookups"), null);
                        throw new KeyNotFoundException("ALTERR_DEDUPSERVICECLIENT_014");
                    }

                    PendingLookups.Remove(checksum);

                    // The entry is removed before the timeout is reported, so a late response is
                    // logged and dropped by the handler.
                    if (!autoEventNoTimeout)
                    {
                        Log(currentMethodBase, "Auto Reset Event for Checksum " + checksum + " timed out ", null);
                        throw new TimeoutException();
                    }

                    if (entry.ProcessedDedupBlock != null)
                    {
                        block.State = entry.ProcessedDedupBlock.State;
                        // Location fields are copied only when the service reports the block as
                        // New. For any other state, only State changes on the caller's block.
                        if (block.State == BlockDedup.Status.New)
                        {
                            block.RawDataFileId = entry.ProcessedDedupBlock.RawDataFileId;
                            block.RawDataFileOffset = entry.ProcessedDedupBlock.RawDataFileOffset;
                            block.SanityCheckCount = entry.ProcessedDedupBlock.SanityCheckCount;
                        }
                    }
                    else
                    {
                        Log(currentMethodBase, string.Concat("Checksum ", checksum, " Process Dedup Block is NULL"), null);
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_005");
                    }
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to Lookup Block", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_006", e);
            }
        }

        /// <summary>
        /// Sends parallel lists of checksum, raw data file id and offset for the service to
        /// untrack, then waits for its reply. When the service is not StartedAndFunctional, it only
        /// logs and returns without throwing, unlike LookupBlock and UnloadHashDb.
        /// </summary>
        public void UntrackBlocksExact(List<byte[]> checksum, List<ushort> rawId, List<long> rawOffset)
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    MessageTransmission transmission = new MessageTransmission
                    {
                        MessageType = MessageType.UntrackExact,
                        MessagePayload = new UntrackBlockExactTransmission
                        {
                            RawDataFileIDs = rawId,
                            RawDataFileOffsets = rawOffset,
                            Checksums = checksum
                        }
                    };

                    // Presetting a code means that if the event is signalled by anything but the
                    // response handler, the code is still there and the call throws. A response
                    // with an empty ErrorMessage clears it.
                    UntrackBlocksErrorMessage = "ALTERR_DEDUPSERVICECLIENT_030";

                    // Enqueue and wait use two separate configured timeouts, so the total time can
                    // be up to their sum.
                    TransmissionsQueue.Enqueue(transmission, configurationProvider.DedupClientUntrackBlocksExactTimeout);

                    if (!UntrackBlocksAutoResetEvent.WaitOne(configurationProvider.DedupClientUntrackBlocksExactReceiveTimeout))
                    {
                        Log(currentMethodBase, "Failed to Untrack Blocks", null);
                        throw new Exception("ALTERR_DEDUPSERVICECLIENT_007");
                    }

                    // The handler writes this field before setting the event, so it already holds
                    // the service's answer once the wait succeeds.
                    if (!string.IsNullOrEmpty(UntrackBlocksErrorMessage))
                    {
                        throw new Exception(UntrackBlocksErrorMessage);
                    }

                }
                else
                {
                    Log(currentMethodBase, string.Format("Block not untracked as Service State is {0}", ServiceState), null);
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to UnTrack Block", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_008", e);
            }
        }

        /// <summary>
        /// Fire-and-forget: the block is only enqueued, and no response is awaited. rebuildMode is
        /// passed through to the service unchanged. When the service is not functional, nothing is
        /// sent and no error is raised.
        /// </summary>
        public void TrackBlock(BlockDedup block, bool rebuildMode = false)
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.TrackBlock,
                        MessagePayload = new TrackBlockTranmission
                        {
                            RebuildMode = rebuildMode,
                            BlockDedup = block
                        }
                    };

                    TransmissionsQueue.Enqueue(transmission, configurationProvider.DedupClientTrackBlockTimeout);

                }
                else
                {
                    Log(currentMethodBase, string.Format("Block not tracked as Service State is {0}", ServiceState), null);
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to Track Block", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_009", e);
            }
        }

        /// <summary>
        /// Tells the service a rebuild has finished, without waiting for a reply. It uses the
        /// track-block enqueue timeout. The finally block logs completion whether the call
        /// succeeded, was skipped or threw.
        /// </summary>
        public void RebuildCompleted()
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                Log(currentMethodBase, "Rebuild Completed", null);
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.RebuildCompleted,
                        MessagePayload = new RebuildCompletedTransmission()
                    };

                    TransmissionsQueue.Enqueue(transmission, configurationProvider.DedupClientTrackBlockTimeout);

                }
                else
                {
                    Log(currentMethodBase, string.Format("Rebuild Completed failed as Service State is {0}", ServiceState), null);
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to set rebuild completed", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_010", e);
            }
            finally { Log(currentMethodBase, "Rebuild Completed finished", null); }
        }

        /// <summary>
        /// Forwards a hash db memory limit to the service without waiting for a reply. When the
        /// service is not functional, it logs and returns. Enqueue failures surface as
        /// ALTERR_DEDUPSERVICECLIENT_012.
        /// </summary>
        public void SetMaximumMemory(long maximumMemory)
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {
                Log(currentMethodBase, string.Format("Set Maximum Memory {0}", maximumMemory), null);
                if (ServiceState == DedupServiceState.StartedAndFunctional)
                {
                    var transmission = new MessageTransmission
                    {
                        MessageType = MessageType.SetMaximumMemory,
                        MessagePayload = new SetMaximumMemoryTransmission(maximumMemory)
                    };

                    TransmissionsQueue.Enqueue(transmission, configurationProvider.DedupClientTrackBlockTimeout);

                }
                else
                {
                    Log(currentMethodBase, string.Format("Set maximum memory not processed as Service State is {0}", ServiceState), null);
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to set hash db maximum memory", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_012", e);
            }
            finally { Log(currentMethodBase, "Set Maximum Memory finished", null); }
        }

        /// <summary>
        /// Requests the realm's rebuild state and waits for the answer. A fresh GUID keys the
        /// request, so concurrent checks never collide. canPerformRebuild is sent to the service as
        /// is. Any failure is rethrown as ALTERR_DEDUPSERVICECLIENT_020 wrapping the cause, for
        /// example a TimeoutException carrying _018.
        /// </summary>
        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true)
        {
            var currentMethodBase = MethodBase.GetCurrentMethod();
            try
            {
                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    Log(currentMethodBase, $"Check Realm Rebuild Status failed as Service State is {ServiceState}", null);
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_016");
                }

                Guid requestCheckGuid = Guid.NewGuid();

                var pendingLookup = new PendingCheckRealmRebuildRequired { AutoResetEvent = new AutoResetEvent(false) };

                lock (pendingCheckRealmRebuilds)
                {
                    pendingCheckRealmRebuilds.Add(requestCheckGuid.ToString(), pendingLookup);
                }

                MessageTransmission transmission = new MessageTransmission
                {
                    MessageType = MessageType.CheckRealmRebuildStatus,
                    MessagePayload = new CheckRealmRebuildStatusSend
                    {
                        RequestCheckGuid = requestCheckGuid.ToString(),
                        CanPerformRebuild = canPerformRebuild
                    }
                };

                // It reuses the lookup-block timeout, and one Deadline covers both enqueue and
                // wait.
                var timeout = new Deadline(configurationProvider.DedupClientLookupBlockTimeout);
                TransmissionsQueue.Enqueue(transmission, timeout);

                bool autoEventNoTimeout = pendingLookup.AutoResetEvent.WaitOne(timeout);

                // It closes and removes under the dictionary lock for the same reason as
                // LookupBlock: a response after this point finds no entry and leaves the closed
                // event alone.
                lock (pendingCheckRealmRebuilds)
                {
                    pendingLookup.AutoResetEvent.Close();
                    if (!(pendingCheckRealmRebuilds.TryGetValue(requestCheckGuid.ToString(), out PendingCheckRealmRebuildRequired entry)))
                    {
                        Log(currentMethodBase, $"Key with Checksum {requestCheckGuid} not found in pending lookups", null);
                        throw new KeyNotFoundException("ALTERR_DEDUPSERVICECLIENT_017");
                    }

                    pendingCheckRealmRebuilds.Remove(requestCheckGuid.ToString());

                    if (!autoEventNoTimeout)
                    {
                        Log(currentMethodBase, $"Auto Reset Event for guid {requestCheckGuid} timed out ", null);
                        throw new TimeoutException("ALTERR_DEDUPSERVICECLIENT_018");
                    }

                    // Null here means the event was set without an answer, for example by
                    // SafeSetWaitingTransmissions.
                    if (entry.RebuildState != null)
                    {
                        return entry.RebuildState.Value;
                    }

                    Log(currentMethodBase, $"Guid {requestCheckGuid} check realm rebuild required is NULL", null);
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_019");
                }
            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to check realm rebuild required", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_020", e);
            }
        }

        /// <summary>
        /// Polls the rebuild status until it leaves ReBuilding or the deadline passes. The default
        /// deadline is RebuildMaxMinutesTimeout. Only NotRequired returns normally. ReBuildError, a timeout,
        /// and any other state all throw.
        /// </summary>
        public void WaitForRebuild(TimeSpan? timeout = null)
        {
            // No try/catch here, so exceptions from CheckRealmRebuildStatus end the wait at once
            // and propagate as thrown. A single failed poll is not retried.
            var currentMethodBase = MethodBase.GetCurrentMethod();
            Log(currentMethodBase, $"Starting wait for Rebuild to complete {this.RealmID}", null);
            Deadline deadline = timeout ?? configurationProvider.RebuildMaxMinutesTimeout;
            // Starting one second in the past makes the first loop pass log immediately.
            DateTime logProgressUtc = DateTime.UtcNow.AddSeconds(-1.0);
            RebuildState rebuildState = RebuildState.ReBuilding;
            // If the deadline has already expired on entry, the loop never polls. rebuildState
            // stays ReBuilding and the method throws the timeout below.
            while (rebuildState == RebuildState.ReBuilding && !deadline.Expired)
            {
                if (DateTime.UtcNow > logProgressUtc)
                {
                    Log(currentMethodBase, $"Waiting for Rebuild to complete {this.RealmID}", null);
                    // log a progress indicator once per minute to let operator know it's still running
                    logProgressUtc = DateTime.UtcNow.AddMinutes(1.0);
                }

                // give the realm a chance to rebuild between tries
                rebuildState = CheckRealmRebuildStatus();
                // It sleeps only when another poll will follow. RebuildWaitSleepTimeSeconds is the
                // upper bound, and the Deadline decides how much of it is used.
                if (rebuildState == RebuildState.ReBuilding && !deadline.Expired)
                {
                    deadline.SleepAtMost(Lannoto.Contracts.Data.DataTransfer.Constants.RebuildWaitSleepTimeSeconds);
                }
            }
            Log(currentMethodBase, $"Finished wait for Rebuild complete {this.RealmID} :: {rebuildState}", null);
            switch (rebuildState)
            {
                case RebuildState.ReBuildError:
                    Log(currentMethodBase, $"An error occured while waiting for realm {this.RealmID} to rebuild", null);
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_021");

                case RebuildState.ReBuilding:
                    // indicates timeout -- couldn't poll realm for rebuildState in time.
                    Log(currentMethodBase, $"Timeout occured while waiting for realm {this.RealmID} to rebuild", null);
                    throw new TimeoutException("ALTERR_DEDUPSERVICECLIENT_022");

                case RebuildState.NotRequired:
                    break;	// all is good
                default:
                    Log(currentMethodBase, $"Invalid end state while waiting for realm {this.RealmID} to rebuild {rebuildState}", null);
                    throw new Exception($"ALTERR_DEDUPSERVICECLIENT_023");
            }
        }

        /// <summary>
        /// Asks the service to unload its hash database and waits for the outcome. It throws _024
        /// when the service is not functional. A timeout raises _025 and a service error raises the
        /// returned message; both are rethrown as _026 with the cause inside.
        /// </summary>
        public void UnloadHashDb()
        {
            var currentMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            try
            {

                if (ServiceState != DedupServiceState.StartedAndFunctional)
                {
                    Log(currentMethodBase, $"Unload Hash Db failed as Service State is { ServiceState}", null);
                    throw new Exception("ALTERR_DEDUPSERVICECLIENT_024");
                }

                MessageTransmission transmission = new MessageTransmission
                {
                    MessageType = MessageType.UnloadHashDb,
                    MessagePayload = new UnloadHashDbTransmission()
                };

                // This uses the same preset-then-overwrite scheme as UntrackBlocksExact, so a
                // wake-up without a response still reports an error.
                UnloadHashDbErrorMessage = "ALTERR_DEDUPSERVICECLIENT_029";

                // One Deadline from DedupClientUnloadHashDb bounds both the enqueue and the wait
                // for the response.
                Deadline timeout = new Deadline(configurationProvider.DedupClientUnloadHashDb);

                TransmissionsQueue.Enqueue(transmission, timeout);

                if (!UnloadHashDbAutoResetEvent.WaitOne(timeout))
                {
                    Log(currentMethodBase, "Timeout: Failed to Unload HashDb", null);
                    throw new TimeoutException("ALTERR_DEDUPSERVICECLIENT_025");
                }

                if (!string.IsNullOrEmpty(UnloadHashDbErrorMessage))
                {
                    throw new Exception(UnloadHashDbErrorMessage);
                }

            }
            catch (Exception e)
            {
                Log(currentMethodBase, "Failed to unload hash db", e);
                throw new Exception("ALTERR_DEDUPSERVICECLIENT_026", e);
            }
        }

        /// <summary>
        /// The error must be stored before Set, because the woken caller reads
        /// UntrackBlocksErrorMessage right after WaitOne returns.
        /// </summary>
        private void HandleUntrackBlocksReceived(UntrackBlockExactResponseTransmission messagePayload)
        {
            UntrackBlocksErrorMessage = messagePayload.ErrorMessage;
            UntrackBlocksAutoResetEvent.Set();
        }

        /// <summary>
        /// Pairs a lookup response with its waiting caller by the Base64 checksum of the returned
        /// block. It stores the result before signalling, and does both under the PendingLookups
        /// lock.
        /// </summary>
        private void HandleLookupBlockReceived(LookupBlockReceiveTransmission lookupBlockReceiveTransmission)
        {
            lock (this.PendingLookups)
            {
                var checksum = Convert.ToBase64String(lookupBlockReceiveTransmission.BlockDedup.PlaintextChecksum);
                // A missing key means the caller already gave up and removed its entry, so the
                // response is dropped.
                if (!(this.PendingLookups.TryGetValue(checksum, out PendingLookup entry)))
                {
                    Log(System.Reflection.MethodBase.GetCurrentMethod(), "Pending lookup with checksum " + checksum + " is no longer in the list. This should be due to a timeout", null);
                    return;
                }

                entry.ProcessedDedupBlock = lookupBlockReceiveTransmission.BlockDedup;
                entry.AutoResetEvent.Set();
            }
        }

        /// <summary>
        /// Matches a status response to its request by RequestCheckGuid. The state is stored before
        /// the event is set, so the caller sees it after waking. Responses for removed entries are
        /// logged and ignored.
        /// </summary>
        private void HandleCheckRealmRebuildReceived(CheckRealmRebuildStatusReceive lookupBlockReceiveTransmission)
        {
            lock (pendingCheckRealmRebuilds)
            {
                if (
                    !pendingCheckRealmRebuilds.TryGetValue(lookupBlockReceiveTransmission.RequestCheckGuid,
                        out var entry))
                {
                    Log(System.Reflection.MethodBase.GetCurrentMethod(),
                        "Pending check realm rebuild required with guid " +
                        lookupBlockReceiveTransmission.RequestCheckGuid +
                        " is no longer in the list. This should be due to a timeout", null);
                    return;
                }

                entry.RebuildState = lookupBlockReceiveTransmission.RebuildState;
                entry.AutoResetEvent.Set();
            }
        }

        /// <summary>
        /// Like the untrack handler, it stores ErrorMessage before setting the event, so
        /// UnloadHashDb reads the service's answer, where null or empty means success.
        /// </summary>
        private void HandleUnloadHashDbReceived(UnloadHashDbResponse unloadResponse)
        {
            UnloadHashDbErrorMessage = unloadResponse.ErrorMessage;
            UnloadHashDbAutoResetEvent.Set();
        }
    }
}
