/*
 * Static helpers that copy a backup's VM to a secondary target and build store sessions from a
 * job. UploadVm places the copy between the provider's Start and End calls. End is sent from a
 * finally block, so it runs on success, on skip and on failure alike. CreateEntitySession and
 * CreateRestoreSession both turn the job's id, auth token and operation time into an operation
 * descriptor and pass it to the given Inception instance. The entity session also takes its
 * disconnected flag from the session type.
 */
using System;
using System.Threading;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using EncryptionKey = Lannoto.Common.Encryption.EncryptionKey;

namespace Lannoto.Providers.Controllers.Common.SecondaryOperationHelpers
{
    public static class SecondaryControllerHelpers
    {
        /// <summary>
        /// Type object passed as the trace source, since these static methods have no instance to
        /// pass.
        /// </summary>
        private static readonly object _type = typeof(SecondaryControllerHelpers);

        public static bool UploadVm(BackupDescriptor backupDescriptor, ControlEvents controlEvents, IAbortableSessionContext abortableSession, SecondaryBackup secondaryBackup, ISecondaryTargetBackupProvider secondaryTargetBackupProvider)
        {
            try
            {
                // A false result from Start means the target already holds this backup. The copy
                // is then skipped and false is returned, but End is still sent.
                if (secondaryTargetBackupProvider.Start())
                {
                    Tracer.Info("Starting VM Copy", _type, "UploadVm");
                    secondaryBackup.CopyVm(backupDescriptor, secondaryTargetBackupProvider, controlEvents, abortableSession);
                    Tracer.Info("VM Copied successfully", _type, "UploadVm");
                    return true;
                }
                else
                {
                    Tracer.Info("Secondary backup was already found", _type, "UploadVm");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The exception is unwrapped first so that a cancellation inside a wrapper is
                // still recognised.
                Exception ex2 = WrappedException.Unwrap(ex);

                Tracer.Error("Failed copying VM", ex2, _type, "UploadVm");
                // Cancellation is rethrown unchanged with a bare throw, which keeps its stack. Any
                // other failure is wrapped with the ALTERR_OFFSITEBACKUPCONTROLLER_041 code, with
                // the unwrapped exception as its inner exception.
                if (ex2 is OperationCanceledException)
                    ex2 = ex; // rethrow on the outside as we don't want to (need to) deal with this exception
                else
                    ex2 = new Exception("ALTERR_OFFSITEBACKUPCONTROLLER_041", ex2);

                if (ex2 == ex)
                    throw;
                else
                    throw ex2;
            }
            finally
            {
                Tracer.Info("Sending end command", _type, "UploadVm");
                secondaryTargetBackupProvider.End();
            }
        }

        public static IComponentWrapper<ISession> CreateEntitySession(Job job, EncryptionKey encryptionKey, BackupLocation sourceBackupLocation, Guid sourceRealmId, Inception inception, string storeServiceAddress, SessionType sessionType, CancellationToken cancellation, EntityIdentifier entity = null)
        {
            // Guid.Parse throws FormatException if the job id is not a GUID. An explicit entity
            // replaces the job's own entity. The disconnected flag is computed before the session
            // starts, so an unsupported session type fails here.
            var sessionDescriptor = new EntitySessionOperationDescriptor(
                Guid.Parse(job.ID), job.StoreAuthToken, job.OperationTimeUtc,
                sourceBackupLocation, sourceRealmId, entity ?? job.Entity,
                "VMB9", sessionType,
                encryptionKey, allowSignatureVerificationBypass: false, disconnectedOperation: IsDisconnectedEntitySession(sessionType),
                storeServiceIpOverride: storeServiceAddress);

            return inception.StartEntitySession(sessionDescriptor, cancellation);
        }

        public static IComponentWrapper<IStoreRestoreSession> CreateRestoreSession(Job job, DateTime backupTimestamp, Inception inception)
        {
            var sessionDescriptor = new RestoreOperationDescriptor(
                Guid.Parse(job.ID),
                job.StoreAuthToken,
                job.OperationTimeUtc,
                job.Entity,
                backupTimestamp,
                true,
                null);

            return inception.CreateStoreRestoreSession(sessionDescriptor);
        }

        private static bool IsDisconnectedEntitySession(SessionType sessionType)
        {
            // Only VaultBackup runs disconnected. The other four listed types are connected, and
            // any unlisted type throws NotSupportedException.
            switch (sessionType)
            {
                case SessionType.UploadBackup:
                case SessionType.DownloadBackup:
                case SessionType.Backup:
                case SessionType.Restore:
                    return false;
                case SessionType.VaultBackup:
                    return true;
                default:
                    throw new NotSupportedException(string.Format("Session type {0} not supported", sessionType));
            }
        }

    }
}
