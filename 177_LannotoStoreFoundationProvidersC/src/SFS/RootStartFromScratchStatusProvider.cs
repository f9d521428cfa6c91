/*
 * Looks for a root-level start-from-scratch file and, if one exists, aborts by throwing
 * ResetException with a delete-root detail and the StartFromScratch trigger. CheckStartFromScratch
 * is virtual so a subclass can run more checks after this one.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;

namespace Lannoto.Store.Foundation.Providers.Common.SFS
{
    internal class RootStartFromScratchStatusProvider : IStartFromScratchStatusProvider
    {
        private readonly IRootInfoProvider _rootInfoProvider;
        private readonly LocationOperationDescriptor _sessionDescriptor;

        public RootStartFromScratchStatusProvider(IRootInfoProvider rootInfoProvider,
                                                  LocationOperationDescriptor sessionDescriptor)
        {
            _rootInfoProvider = rootInfoProvider;
            _sessionDescriptor = sessionDescriptor;
        }

        /// <summary>
        /// A normal return means the root start-from-scratch file was not found.
        /// </summary>
        public virtual void CheckStartFromScratch()
        {
            CheckRootStartFromScratch();
        }

        private void CheckRootStartFromScratch()
        {
            Tracer.Info("Checking start from scratch for root: " + _sessionDescriptor.RootFolderName);

            if (_rootInfoProvider.RootStartFromScratchFileExists())
            {
                Tracer.Warn("Start from scratch is triggered for root: " + _sessionDescriptor.RootFolderName);

                // The delete-root detail names no root, and the inner exception is null because no
                // underlying error caused the reset.
                throw new ResetException(
                    ResetCorruptionDetail.CreateDeleteRootDetail(
                        ResetBackupTriggerType.StartFromScratch), null);
            }
        }
    }
}
