/*
 * Checks the realm's deduplication rebuild status and, depending on the state reported, starts a
 * rebuild, waits for one already running, or fails. CheckAndPerformRealmRebuild asks the
 * deduplication service for the state. For Required or Error, and only when rebuilding is allowed,
 * it runs a DedupRebuildProvider and then calls WaitForRebuild. WaitForRebuild polls the same
 * service until the state leaves InProgress or the configured rebuild timeout expires. Every
 * exception is logged as fatal and rethrown.
 */
using System;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.DedupRebuild
{
	public class RealmRebuildLogicProvider
	{
		private readonly IStore _store;
		private readonly IDeduplicationService _dedupService;
		private readonly ILocalFolderProvider _localFolderProvider;
		private readonly IBackupOptions _backupOptions;
		private readonly IDataVerificationManager _dataVerificationProvider;

		public RealmRebuildLogicProvider(IStore store, IDeduplicationService deduplicationService, ILocalFolderProvider localFolderProvider, IBackupOptions backupOptions, IDataVerificationManager dataVerificationProvider)
		{
			_store = store;
			_dedupService = deduplicationService;
			_localFolderProvider = localFolderProvider;
			_backupOptions = backupOptions;
			_dataVerificationProvider = dataVerificationProvider;
		}

		public void CheckAndPerformRealmRebuild(bool canPerformRebuild, CancellationToken cancellationToken)
		{
			var realmId = _store.RealmId;
			using (Tracer.TraceRegion($"Checking realm rebuild for {realmId}"))
			{
				try
				{
					var state = _dedupService.CheckRealmRebuildStatus(canPerformRebuild);
					Tracer.Info($"Rebuild Status: {state}, canPerformRebuild {canPerformRebuild}");

					switch (state)
					{
						case (RebuildState.Required):
						case (RebuildState.Error):
							// Required and Error both lead to a real rebuild, so a caller that
							// forbids rebuilding gets an exception here.
							if (!canPerformRebuild)
							{
								throw new InvalidOperationException("Cannot perform rebuild while canPerformRebuild is false");
							}

							var rebuildProvider = new DedupRebuildProvider(_store, _localFolderProvider.TempRealmPathProvider, _dedupService, _dataVerificationProvider, _backupOptions);
							rebuildProvider.Rebuild(cancellationToken);
							// Rebuild is followed by polling, so this method returns normally only
							// once the service reports NotRequired.
							this.WaitForRebuild(realmId);
							Tracer.Verbose($"Rebuild completed");
							break;
						case (RebuildState.NotRequired):
							Tracer.Trace($"Rebuild not required");
							break;
						case (RebuildState.InProgress):
							// A rebuild is already running, so this only waits and does not start
							// a second one.
							this.WaitForRebuild(realmId);
							Tracer.Verbose($"Wait for rebuild completed.");
							break;
						case (RebuildState.RequiredButCannotRebuild):
							Tracer.Fatal($"Rebuild Required but cannot Rebuild: {canPerformRebuild}");
							throw new StoreFoundationException("RebulidRequiredButPostponed");
					}
				}
				catch (Exception ex)
				{
					// Also catches the exceptions thrown above and from WaitForRebuild; the bare
					// throw keeps the original stack trace.
					Tracer.Fatal("An error has occurred during realm rebuild", ex);
					throw;
				}
			}
		}

		public void WaitForRebuild(Guid realmId)
		{
			Tracer.Info($"Starting wait for Rebuild to complete {realmId}");

			// The loop stops when this deadline expires, even if the state is still InProgress.
			var rebuildDeadline = (Deadline)_backupOptions.RebuildTimeout;

			// Starting one second in the past makes the first pass log at once; after that,
			// progress is logged at most once a minute.
			var nextReportRebuildProgress = DateTime.UtcNow.AddSeconds(-1);
			var state = RebuildState.InProgress;
			while (state == RebuildState.InProgress && !rebuildDeadline.Expired)
			{
				if (DateTime.UtcNow > nextReportRebuildProgress)
				{
					Tracer.Info($"Waiting for Rebuild to complete {realmId}");
					nextReportRebuildProgress = DateTime.UtcNow.AddMinutes(1);
				}

				// Polls with false, so the wait never asks the service to allow a rebuild.
				state = this._dedupService.CheckRealmRebuildStatus(false);
			}

			Tracer.Info($"Finished waiting for Rebuild complete {realmId} :: {state}");

			// Error and any state other than NotRequired raise StoreFoundationException, and a
			// state still InProgress raises TimeoutException.
			if (state == RebuildState.Error)
			{
				Tracer.Fatal($"An error occurred while waiting for realm {realmId} to be rebuilt");
				throw new StoreFoundationException("RebuildOfDedupServiceFailed");
			}
			else if (state == RebuildState.InProgress)
			{
				Tracer.Fatal($"Timeout occurred while waiting for realm {realmId} to rebuild");
				throw new TimeoutException("The operation timed out while waiting for the realm deduplication database to be rebuilt.");
			}
			else if (state != RebuildState.NotRequired)
			{
				Tracer.Fatal($"Invalid end state while waiting for realm {realmId} to rebuild {state}");
				throw new StoreFoundationException("RebuildOfDedupServiceFailed");
			}
		}
	}
}
