/*
 * Tracks which job entities are active and decides whether backups, restores and exclusive
 * operations (monthly or admin) may start, with all activation state changed under one lock on the
 * activated-entity list. A caller asks IsActivatedAndActivateIfNot before running a job. A
 * returned "refused" flag of false means this call claimed the slot, and the caller must later
 * pass the same job and checker type to Deactivate to release it. Entities are keyed by an encoded
 * string and compared case-insensitively. Backups are counted in jobGroupsRunning, which blocks
 * monthly operations, while any listed entity blocks admin operations. Realm read/write locks are
 * handed off to a separate RetentionSyncManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Core;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Jobs;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using RecordBasedVirtualMachineIdentifier = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    /// <summary>
    /// Implementing <see cref="IJobWorkerSyncManager"/> Including CustomerId (optional), ClusterId (optional), DataSourceId (optional)
    /// </summary>
    public class JobWorkerSyncManager : IJobWorkerSyncManager
    {
        /// <summary>
        /// Encoded entities of active backup and restore jobs, kept free of duplicates by a
        /// Contains check before every Add. It is also the lock object that guards every field
        /// below in the activation and deactivation paths.
        /// </summary>
        private readonly List<string> activatedEntities;
        private readonly ILogProvider logProvider;


        /* VERY IMPORTANT: This value uses stateful logic! The system can either be running exclusive ops OR normal *
         * jobs very EXCLUSIVELY, but cannot mix both types of operations together. */
        private bool exclusiveOperationRunning;

        /// <summary>
        /// Which exclusive operation holds the system; Deactivate resets it to None when it
        /// releases the hold.
        /// </summary>
        private JobOperationType exclusiveOperationType;

        /// <summary>
        /// Backups activated and not yet deactivated. It goes up only on a successful Backup
        /// activation and down only when a Backup deactivation finds its entity, so a repeated
        /// Deactivate for the same job does not lower it twice.
        /// </summary>
        private long jobGroupsRunning;

        /// <summary>
        /// Realm locking runs independently of the activation lock, so holding a realm lock does
        /// not block activation calls, and the reverse is also true.
        /// </summary>
        private readonly RetentionSyncManager realmSync = new RetentionSyncManager();

        public IDisposable AcquireRealmReadLock(Guid realmId, TimeSpan timeout)
        {
            return realmSync.AcquireReadLock(realmId, timeout);
        }

        public IDisposable AcquireRealmWriteLock(Guid realmId, TimeSpan timeout)
        {
            return realmSync.AcquireWriteLock(realmId, timeout);
        }

        public JobWorkerSyncManager(ILogProvider logProvider)
        {
            // A null provider is replaced so that the many Trace calls below need no null checks.
            this.logProvider = logProvider ?? new BlankLogProvider();
            activatedEntities = new List<string>();
        }

        /// <summary>
        /// Uses job.Entity when set; otherwise builds a record-based identifier from customer,
        /// cluster and VM system IDs. Any two jobs that encode to the same string, ignoring case,
        /// count as the same entity.
        /// </summary>
        public static string EntityEncodeJob(Job job)
        {
            return PropertyEncoder.Encode(job.Entity ??
                                          new RecordBasedVirtualMachineIdentifier(
                                              job.CustomerId,
                                              job.ClusterId,
                                              job.VirtualMachineSystemId));
        }

        /// <summary>
        /// The first argument of every returned ActivateJobStatus is true when the request is
        /// refused (already active or blocked) and false when this call claimed it; the other two
        /// arguments report the exclusive state at decision time.
        /// </summary>
        public ActivateJobStatus IsActivatedAndActivateIfNot(Job job, ActiveJobCheckerType checkerType)
        {
            lock (activatedEntities)
            {
                switch (checkerType)
                {
                    case ActiveJobCheckerType.Restore:
                        // A restore is refused only when an exclusive operation of a type other
                        // than RestoreOperation holds, so with no exclusive operation running,
                        // restores run alongside backups.
                        if (exclusiveOperationRunning &&
                            exclusiveOperationType != JobOperationType.RestoreOperation)
                        {
                            return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                        }
                        if (activatedEntities.Contains(EntityEncodeJob(job), StringComparer.OrdinalIgnoreCase))
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} is already activated.");
                            return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                        }
                        logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} is not activated");
                        // Restores are not counted in jobGroupsRunning, so they do not block a
                        // Monthly operation; their list entry does block Admin.
                        activatedEntities.Add(EntityEncodeJob(job));
                        return new ActivateJobStatus(false, exclusiveOperationRunning, exclusiveOperationType);
                    case ActiveJobCheckerType.Backup:
                        // Any exclusive operation, of whatever type, refuses all backups.
                        if (exclusiveOperationRunning)
                        {
                            return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                        }
                        if (activatedEntities.Contains(EntityEncodeJob(job), StringComparer.OrdinalIgnoreCase))
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} is already activated.");
                            return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                        }

                        logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} is not activated");
                        // Paired with the decrement in Deactivate's Backup case; the Monthly check
                        // depends on this count returning to zero.
                        jobGroupsRunning++;
                        activatedEntities.Add(EntityEncodeJob(job));
                        return new ActivateJobStatus(false, exclusiveOperationRunning, exclusiveOperationType);
                    case ActiveJobCheckerType.Monthly:
                        // Example: one restore active and zero backups gives jobGroupsRunning 0,
                        // so Monthly is claimed while the restore keeps running.
                        if (!exclusiveOperationRunning && jobGroupsRunning == 0)
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Operation of type: {checkerType} can be activated");
                            exclusiveOperationRunning = true;
                            // The type stored here is what Deactivate later compares against, so
                            // release must use the same checker type.
                            exclusiveOperationType = JobCheckerTypeMapper.MapExclusiveOperationType(checkerType);
                            return new ActivateJobStatus(false, exclusiveOperationRunning, exclusiveOperationType);
                        }
                        return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                    case ActiveJobCheckerType.Admin:
                        // Stricter than Monthly: any active backup or restore entity, or any
                        // exclusive operation, refuses Admin.
                        if (activatedEntities.Any() == false && exclusiveOperationRunning == false)
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Operation of type: {checkerType} can be activated");
                            exclusiveOperationRunning = true;
                            exclusiveOperationType = JobCheckerTypeMapper.MapExclusiveOperationType(checkerType);
                            return new ActivateJobStatus(false, exclusiveOperationRunning, exclusiveOperationType);
                        }

                        return new ActivateJobStatus(true, exclusiveOperationRunning, exclusiveOperationType);
                    default:
                        // The lock statement releases the lock when this exception leaves the
                        // block.
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// An entity that is not active only produces a trace. Checker types outside the four
        /// handled cases fall through the switch with no effect and no exception.
        /// </summary>
        public void Deactivate(Job job, ActiveJobCheckerType checkerType)
        {
            lock (activatedEntities)
            {
                switch (checkerType)
                {
                    case ActiveJobCheckerType.Restore:
                        logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivating JobId: " + job.ID + "...");
                        if (activatedEntities.Contains(EntityEncodeJob(job), StringComparer.OrdinalIgnoreCase))
                        {
                            // The lambda re-encodes the job for each element compared; every
                            // case-insensitive match is removed.
                            activatedEntities.RemoveAll(e => string.Equals(e, EntityEncodeJob(job), StringComparison.OrdinalIgnoreCase));
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivated EntityId: " + EntityEncodeJob(job));
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivated JobId: " + job.ID);
                        }
                        else
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} was not activated");
                        }
                        break;
                    case ActiveJobCheckerType.Backup:
                        logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivating JobId: " + job.ID + "...");
                        if (activatedEntities.Contains(EntityEncodeJob(job), StringComparer.OrdinalIgnoreCase))
                        {
                            // The count is decremented only inside the found branch, which keeps
                            // it matched to actual Backup activations.
                            jobGroupsRunning--;
                            activatedEntities.RemoveAll(e => string.Equals(e, EntityEncodeJob(job), StringComparison.OrdinalIgnoreCase));
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivated EntityId: " + EntityEncodeJob(job));
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Deactivated JobId: " + job.ID);
                        }
                        else
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"EntityId: {EntityEncodeJob(job)} was not activated");
                        }
                        break;
                    case ActiveJobCheckerType.Monthly:
                    case ActiveJobCheckerType.Admin:
                        // Releases only when the held type matches this checker's mapped type. For
                        // example, Deactivate with Admin while Monthly holds leaves the state
                        // untouched and logs an invalid deactivation.
                        if (exclusiveOperationRunning && exclusiveOperationType == JobCheckerTypeMapper.MapExclusiveOperationType(checkerType))
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                                $"Setting Exclusive Operation running to false for OperationType: {checkerType}");
                            exclusiveOperationRunning = false;
                            exclusiveOperationType = JobOperationType.None;
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                                $"Exclusive Operation running to false for OperationType: {checkerType} set to false");
                        }
                        else
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(),
                                $"Invalid exclusive operation deactivation for checker type: {checkerType}");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reports the current exclusive state without activating anything; the refused flag is
        /// always false here.
        /// </summary>
        public ActivateJobStatus IsExclusiveJobRunning()
        {
            return new ActivateJobStatus(false, exclusiveOperationRunning, exclusiveOperationType);
        }
    }
}
