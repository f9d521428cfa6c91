/*
 * Adds a realm-level check on top of the root start-from-scratch check. CheckStartFromScratch
 * first runs the inherited root check, then looks for the realm's start-from-scratch file. Either
 * check signals a reset by throwing ResetException. A root-level trigger therefore ends the call
 * before the realm is examined, and yields a delete-root detail rather than a delete-realm one.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;

namespace Lannoto.Store.Foundation.Providers.Common.SFS
{
    internal class RealmStartFromScratchStatusProvider : RootStartFromScratchStatusProvider
    {
        private readonly IRealmInfoProvider _realmInfoProvider;
        /// <summary>
        /// Kept here because the base class stores its descriptor in a private field; RealmId and
        /// EntityType are read from this copy.
        /// </summary>
        private readonly RealmSessionOperationDescriptor _sessionDescriptor;

        public RealmStartFromScratchStatusProvider(IRealmInfoProvider realmInfoProvider,
                                                   IRootInfoProvider rootInfoProvider,
                                                   RealmSessionOperationDescriptor sessionDescriptor) : base(
            rootInfoProvider, sessionDescriptor)
        {
            _realmInfoProvider = realmInfoProvider;
            _sessionDescriptor = sessionDescriptor;
        }

        public override void CheckStartFromScratch()
        {
            base.CheckStartFromScratch();
            // Reached only if the base root check did not throw.
            CheckRealmStartFromScratch();
        }

        private void CheckRealmStartFromScratch()
        {
            Tracer.Info($"Checking start from scratch for realm: {_sessionDescriptor.RealmId}");

            if (_realmInfoProvider.RealmStartFromScratchFileExists())
            {
                Tracer.Warn($"Start from scratch is triggered for realm: {_sessionDescriptor.RealmId}");

                throw new ResetException(
                    ResetCorruptionDetail.CreateDeleteRealmDetail(_sessionDescriptor.RealmId,
                                                                  _sessionDescriptor.EntityType,
                                                                  ResetBackupTriggerType.StartFromScratch), null);
            }
        }
    }
}
