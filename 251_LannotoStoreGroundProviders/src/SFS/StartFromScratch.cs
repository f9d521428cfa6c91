/*
 * Re-checks, under a write lock, whether a start-from-scratch condition found earlier still holds,
 * and resets only if the same condition is found again. The scope checks signal a positive result
 * by throwing ResetException. If the detail in that exception equals the stored one, OnReset runs
 * and then the reset handler. A different detail is rethrown. If nothing is thrown, no reset
 * happens.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;
using IStartFromScratchStatusProvider = Lannoto.Store.Contracts.IStartFromScratchStatusProvider;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Ground.Providers.SFS
{
    internal class StartFromScratch : IStartFromScratch
    {
        private const string _sfsLock = "StartFromScratchReset";

        private readonly IStartFromScratchStatusProvider _startFromScratchStatusProvider;
        private readonly IResetHandler _resetHandler;
        private readonly IBackupOptions _backupOptions;
        private readonly ILockProvider _lockProvider;
        private readonly ResetCorruptionDetail _resetDetails;

        /// <summary>
        /// Invoked just before the reset handler runs, and only when the detected detail matches
        /// the stored one.
        /// </summary>
        public Action OnReset { get; set; }

        public StartFromScratch(
            IStartFromScratchStatusProvider startFromScratchStatusProvider,
            IResetHandler resetHandler,
            IBackupOptions backupOptions,
            ILockProvider lockProvider,
            ResetCorruptionDetail resetDetails)
        {
            _startFromScratchStatusProvider = startFromScratchStatusProvider;
            _resetHandler = resetHandler;
            _backupOptions = backupOptions;
            _lockProvider = lockProvider;
            _resetDetails = resetDetails;
        }

        /// <summary>
        /// Checks whether reset is still required and performs reset if it is.
        /// </summary>
        public void PerformReset()
        {
            Tracer.Info("Resetting", _resetDetails, this);

            _lockProvider.WhileLocked(
                _sfsLock,
                LockMode.Write,
                _backupOptions.FileLockShortTimeout,
                () =>
                {
                    try
                    {
                        Tracer.Info("Checking if start from scratch still applies", this);

                        ThrowIfResetRequired();

                        Tracer.Info("Start from scratch no longer applies", this);
                    }
                    catch (ResetException e)
                    {
                        // Compares with Equals on the detail. A different condition is rethrown so
                        // the caller deals with it, and no reset is done here.
                        if (!Equals(e.Detail, _resetDetails))
                        {
                            Tracer.Warn("Different start from scratch conditions apply", e.Detail, this);
                            throw;
                        }
                        OnReset?.Invoke();
                        _resetHandler.PerformReset();
                    }
                });
        }

        private void ThrowIfResetRequired()
        {
            // Go into descending order, this means we do two things:
            // 1. First start from scratch folder at root, then realm, then entity
            // 2. We will not check for entity SFS if the reason is realm SFS, etc.
            foreach (var reason in new[] { ResetBackupReason.DeleteRoot, ResetBackupReason.DeleteRealm, ResetBackupReason.DeleteEntity })
            {
                // Compares the enum's underlying values, so which scopes are checked depends on
                // how ResetBackupReason numbers the three reasons. The first scope that throws
                // ends the loop.
                if (reason <= _resetDetails.Reason)
                {
                    ThrowIfResetRequired(reason);
                }
            }
        }

        private void ThrowIfResetRequired(ResetBackupReason reason)
        {
            // Realm, entity, entity type and installation all come from the stored detail, so only
            // the reason changes from one call to the next.
            _startFromScratchStatusProvider.CheckStartFromScratch(new StartFromScratchStatusParameters
            {
                RealmId = _resetDetails.RealmId,
                Reason = reason,
                Entity = _resetDetails.Entity,
                EntityType = _resetDetails.EntityType,
                InstallationId = _resetDetails.InstallationId
            });
        }
    }
}
