/*
 * Makes sure a dedup realm is rebuilt, or rebuilding is finished, before work goes on. The state
 * is read from the dedup service and then acted on. One cloned progress object is changed and
 * republished through the callback at each stage. It starts with REBUILDCHECK and then moves to
 * REBUILD or REBUILDWAIT. The final codes (COMPLETED, NOTREQUIRED or REBUILDERROR) are published
 * only when the caller asks for them. A required rebuild opens a repository, runs a rebuild
 * provider for the service's single realm, and then waits for the service. Every failure is logged
 * inside the trace region and rethrown to the caller.
 */
namespace Lannoto.Providers.Controllers.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Deduplication.Providers;

    /// <summary>
    /// Has no instance state; all the work is in the static method, so calls do not share data.
    /// </summary>
    public class RealmRebuildLogicProvider
    {
        /// <summary>
        /// canPerformRebuild is passed to the status query and also guards the rebuild branch.
        /// raiseErrorCompletedProgress controls only the final progress codes; the middle codes are
        /// always published.
        /// </summary>
        public static void CheckAndPerformRealmRebuild(
            IDedupService dedupSvc,
            BaseProgressObject progressObject,
            Action<BaseProgressObject> setProgressObject,
            BackupLocation backupLocation,
            IConfigurationProvider configurationProvider,
            string tempFolderPath,
            string rootFolderName,
            RepositoryProvider.BackupPartitionType partitionType,
            IDataVerificationProvider dataVerificationProvider,
            ILogProvider logger,
            bool raiseErrorCompletedProgress = false,
            bool canPerformRebuild = true)
        {
            // The trace region wraps the whole check, including the catch and rethrow, so failures
            // are recorded inside it.
            using (logger.TraceRegion(nameof(
                RealmRebuildLogicProvider),
                MethodInfo.GetCurrentMethod(),
                "Realm Rebuild Check"))
            {
                // All progress changes are made on the object returned by Clone. That same object
                // is published again after each change, so settings made earlier, such as
                // AllowAbort, carry over to later stages.
                var progressData = (BaseProgressObject)progressObject.Clone();
                try
                {
                    progressData.CurrentSubOperationCode = "REBUILDCHECK";
                    progressData.ShowMarquee = true;
                    // Abort stays disabled for the whole check because no later step changes it.
                    progressData.AllowAbort = false;
                    setProgressObject(progressData);
                    logger.Trace(
                        nameof(RealmRebuildLogicProvider) + "." + nameof(
                            CheckAndPerformRealmRebuild),
                        "Checking Rebuild Status");

                    // The status comes back from the service and depends on whether rebuilding is
                    // allowed. The switch below handles five of its values; any other value falls
                    // through, leaving only REBUILDCHECK published.
                    var rebuildStatus = dedupSvc.CheckRealmRebuildStatus(canPerformRebuild);

                    logger.Trace(
                        nameof(RealmRebuildLogicProvider) + "." + nameof(
                            CheckAndPerformRealmRebuild),
                        "Rebuild Status: " + rebuildStatus);

                    switch (rebuildStatus)
                    {
                        case RebuildState.Required:
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Performing Rebuild");
                            // A Required status while rebuilding is disallowed throws
                            // InvalidOperationException. The catch below logs it and rethrows it.
                            if (!canPerformRebuild)
                            {
                                throw new InvalidOperationException(
                                    "cannot perform rebuild while canPerformRebuild is false");
                            }
                            progressData.CurrentSubOperationCode = "REBUILD";
                            progressData.ShowMarquee = true;
                            setProgressObject(progressData);
                            // A repository is built for this backup location and opened with
                            // FileMode.Open before the rebuild provider uses it.
                            var repo = new RepositoryProvider(
                                backupLocation,
                                configurationProvider,
                                tempFolderPath,
                                logger,
                                rootFolderName);
                            repo.Open(FileMode.Open);
                            // The rebuild is limited to one realm, the one this dedup service
                            // serves.
                            var realmIds = new HashSet<Guid> { dedupSvc.RealmID };
                            // The using block disposes the rebuild provider as soon as
                            // PerformRebuild returns, before the wait for the service.
                            using (var dedupRebuildProvider = new DedupRebuildProvider(
                                       realmIds,
                                       repo,
                                       dedupSvc,
                                       configurationProvider,
                                       tempFolderPath,
                                       dataVerificationProvider,
                                       logger,
                                       partitionType))
                            {
                                dedupRebuildProvider.PerformRebuild();
                            }

                            progressData.CurrentSubOperationCode = "REBUILDWAIT";
                            progressData.ShowMarquee = true;
                            setProgressObject(progressData);
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Rebuild done waiting to finish");
                            // After the rebuild, the wait on the service is bounded to ten
                            // minutes. The ReBuilding branch below waits without an explicit
                            // timeout.
                            dedupSvc.WaitForRebuild(TimeSpan.FromMinutes(10));
                            // COMPLETED is published only when the caller asked for final codes;
                            // otherwise REBUILDWAIT stays the last code shown.
                            if (raiseErrorCompletedProgress)
                            {
                                progressData.CurrentSubOperationCode = "COMPLETED";
                                progressData.ShowMarquee = true;
                                setProgressObject(progressData);
                            }
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Rebuild completed");
                            break;
                        case RebuildState.NotRequired:
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Rebuild not required");
                            // NOTREQUIRED is likewise shown only on request; otherwise
                            // REBUILDCHECK remains the last published code.
                            if (raiseErrorCompletedProgress)
                            {
                                progressData.CurrentSubOperationCode = "NOTREQUIRED";
                                progressData.ShowMarquee = true;
                                setProgressObject(progressData);
                            }
                            break;
                        case RebuildState.ReBuildError:
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Rebuild error");
                            // The thrown message is a fixed error code. The catch below logs this
                            // exception and rethrows it unchanged.
                            throw new Exception("ALTERR_REALM_REBUILD_001");
                        case RebuildState.ReBuilding:
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Wait for rebuild");
                            // A rebuild already running elsewhere is not started again; the method
                            // publishes REBUILDWAIT and blocks until the service reports it is
                            // done.
                            progressData.CurrentSubOperationCode = "REBUILDWAIT";
                            progressData.ShowMarquee = true;
                            setProgressObject(progressData);

                            dedupSvc.WaitForRebuild();

                            if (raiseErrorCompletedProgress)
                            {
                                progressData.CurrentSubOperationCode = "COMPLETED";
                                progressData.ShowMarquee = true;
                                setProgressObject(progressData);
                            }
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Wait for rebuild completed");
                            break;
                        // The trace includes the canPerformRebuild value, so the log shows whether
                        // the rebuild was blocked by the caller's flag.
                        case RebuildState.RequiredCannotRebuild:
                            logger.Trace(
                                nameof(RealmRebuildLogicProvider) + "." + nameof(
                                    CheckAndPerformRealmRebuild),
                                "Rebuild Required but cannot Rebuild: " + canPerformRebuild);
                            throw new Exception("ALTERR_REALM_REBUILD_002");
                    }
                }
                catch (Exception ex)
                {
                    // Every exception raised in the try block lands here and is logged. That
                    // includes the exceptions thrown deliberately by the switch and any failure
                    // from the repository, the rebuild or the waits.
                    logger.Trace(
                        nameof(RealmRebuildLogicProvider) + "." + nameof(
                            CheckAndPerformRealmRebuild),
                        "Error during rebuild",
                        ex);
                    // REBUILDERROR is published only on request, so callers that did not ask for
                    // final codes keep the last stage that was reached.
                    if (raiseErrorCompletedProgress)
                    {
                        progressData.CurrentSubOperationCode = "REBUILDERROR";
                        progressData.ShowMarquee = true;
                        setProgressObject(progressData);
                    }
                    // A bare throw rethrows the same exception with its original stack trace.
                    throw;
                }
            }
        }
    }
}
