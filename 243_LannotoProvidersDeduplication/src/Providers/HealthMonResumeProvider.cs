using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Providers
{
	public class HealthMonResumeProvider : IHealthMonResumeProvider
	{
		public DataVerificationResults FinalVerificationResults { get; private set; }
		readonly Action<BaseProgressObject> setProgressObject;
		readonly ILogProvider logger;


		public HealthMonResumeProvider(Action<BaseProgressObject> setProgressObject, ILogProvider logger)
		{
			this.setProgressObject = setProgressObject;
			this.logger = logger;
		}

		/// <summary>
		/// Creates an empty DataVerificationResults to start using
		/// </summary>
		/// <param name="backupLocation">The storage locations context object</param>
		public void CreateVerificationResult(BackupLocation backupLocation)
		{
			// Must run before FillRealmsAffectedVMs, HandleSkipRealm or
			// HandleAbortDuringRealmDataVerification, which all write to FinalVerificationResults.
			FinalVerificationResults = new DataVerificationResults()
			{
				AffectedRealms = new List<DataVerificationRealmResult>(),
				BackupLocation = backupLocation,
				FullScanComplete = false,
				Percentage = 0
			};
		}

		/// <summary>
		/// Appends the discovered affected vms from the already existing realmVerificationProvider on the repo for the provided realm to the VerificationResults
		/// </summary>
		/// <param name="realmVerificationProvider">The already initialized realmVerificationProvider on repo for the realm with the affected vms</param>
		/// <param name="repo">The repository that holds the realm we want to check the affected vms of</param>
		public void FillRealmsAffectedVMs(IDataVerificationProvider realmVerificationProvider, RepositoryProvider repo)
		{
			// Without a selected realm there is no realm path to query, so nothing is added to the
			// results.
			if (repo.SelectedRealmId == Guid.Empty)
			{
				logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Unable to get affected VMs - No realm is selected");
				return;
			}

			try
			{
				logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Getting {repo.SelectedRealmId} affected Vms");
				IList<AffectedEntity> affectedVms = realmVerificationProvider.GetAffectedVms(repo.SelectedRealmPathProvider.RealmBasePath);
				logger.Trace(this, MethodInfo.GetCurrentMethod(), $"{repo.SelectedRealmId} has {affectedVms.Count} affected Vms");
				DataVerificationRealmResult realmResult = new DataVerificationRealmResult(repo.SelectedRealmId.ToString(), affectedVms.ToList());
				FinalVerificationResults.AffectedRealms.Add(realmResult);
			}
			catch (Exception e)
			{
				// A failure here is logged and swallowed, so this realm simply has no entry in
				// AffectedRealms and the remaining realms still run.
				logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), $"Failed to get affected VMs for {repo.SelectedRealmId}", e);
			}
		}

		/// <summary>
		/// Convert the payload of a given RecordBased record to a VM selector
		/// </summary>
		/// <param name="lifeRecord">The record holding a virtual machine payload</param>
		/// <returns>The VM selector built from the payload</returns>
		VmSelector ConvertVmPayloadToVmSelector(Record lifeRecord)
		{
			// The direct cast holds because GetRealmVms only keeps records whose payload is a VM
			// payload.
			var payload = ((VmIdPayload)lifeRecord.Payload).Entity;

			return new VmSelector()
			{
				ClusterId = payload.ClusterId,
				CustomerId = payload.CustomerId,
				VmId = payload.VmId
			};
		}

		/// <summary>
		/// Verify if payload for a given RecordBased record is the same as a given VM selector
		/// </summary>
		/// <param name="lifeRecord">The record holding a virtual machine payload</param>
		/// <param name="selector">The VM selector to compare with</param>
		/// <returns>True if the payload matches the selector</returns>
		bool VmIdPayloadEqualsVmSelector(Record lifeRecord, VmSelector selector)
		{
			var payload = ((VmIdPayload)lifeRecord.Payload).Entity;

			// The customer must match unless the selector asks for all customers. If the customer
			// or the cluster does not match, the method ends at return false.
			if (selector.CustomerId == VmSelector.AllCustomers
				|| string.Equals(payload.CustomerId, selector.CustomerId, StringComparison.OrdinalIgnoreCase)
			)
			if (payload.ClusterId == null
				|| string.Equals(payload.ClusterId, selector.ClusterId, StringComparison.OrdinalIgnoreCase)
			)
			return (payload.VmId == null
				|| string.Equals(payload.VmId, selector.VmId, StringComparison.OrdinalIgnoreCase)
			);

			return false;
		}

		/// <summary>
		/// Get VM selectors from given repo
		/// </summary>
		/// <param name="repo">The repository whose tracking file is read</param>
		/// <param name="vms">The VM selectors to filter, or null to return all tracked VMs</param>
		/// <returns>The VM selectors found in the repo</returns>
		public IList<VmSelector> GetRealmVms(RepositoryProvider repo, IEnumerable<VmSelector> vms)
		{
			List<Record> lifetimeRecords;

			using (var tracking = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
			{
				// Records are read and filtered while the tracking file lock is held, so the list
				// reflects one consistent read.
				lifetimeRecords = tracking
					.UpdateAndReadAll()
					.ToArray()
					.Where(rec => rec.Category == Categories.LifetimeDb && rec.Payload is VmIdPayload)
					.ToList();

				// A null vms returns every VM tracked in the realm. An empty vms returns an empty
				// list.
				if (vms == null)
					return lifetimeRecords
						.ConvertAll(ConvertVmPayloadToVmSelector)
						.ToList();

				// Only the requested selectors that match at least one tracked VM record are kept.
				// The selectors come back as passed in, not rebuilt from the records.
				return vms
					.Where(
						vm => lifetimeRecords.Any(
							lifeRecord => VmIdPayloadEqualsVmSelector(lifeRecord, vm)
						)
					)
					.ToList();
			}
		}

		/// <summary>
		/// Sorts all the realms expeded to be processesed by Data Verification. Also outs the start index of the realm that will be start index
		/// </summary>
		/// <param name="inputRealms">All the realms expected to be processed by data verification</param>
		/// <param name="repo">The data verification repo</param>
		/// <param name="startingRealmIndex">Outs the start index of the realm that will be start index</param>
		/// <param name="totalSizeInBytes">Outs the total size in bytes of all the realms</param>
		/// <returns>A sorted OrderedDictionary where the keys are realm Guids, and the values are DataVerificationRealmAttributes</returns>
		public OrderedDictionary SortRealmsForResume(List<Guid> inputRealms, RepositoryProvider repo, out int startingRealmIndex, out long totalSizeInBytes)
		{
			// startingIndex stays 0 when no realm has a resume, so the check then starts at the
			// first realm in descending Guid order.
			int startingIndex = 0, currentIndex = 0;
			// Any real LastProcessed is later than this, so the first realm with a resume always
			// becomes a starting candidate.
			DateTime lastUsedDateTime = DateTime.MinValue.ToUniversalTime();
			totalSizeInBytes = 0;
			var orderedDictionary = new OrderedDictionary();

			using (logger.TraceRegion(this, MethodInfo.GetCurrentMethod(), "Realms Processing Order"))
			{
				// We order the realms by guid in a descending order.
				foreach (Guid newRealm in inputRealms.OrderByDescending(x => x))
				{
					logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Getting sort details for realm: {newRealm}");
					repo.SelectRealm(newRealm);

					// We will fetch the resume file on the realm, that holds information about the last successfull data verification on that realm.
					DataVerificationResume resumeResult = repo.FetchDataVerificationResume();
					if (resumeResult == null)
					{
						// If no resume is available we take the original date, and assume it's processed the earliest.
						logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Realm {newRealm} has no resume details");
					}
					else
					{
						logger.Trace(this, MethodInfo.GetCurrentMethod(), resumeResult, $"Realm {newRealm} resume details:");
					}

					// Now we get the total size in bytes of the realm
					long realmTotalRdfsSize = repo.GetSelectedRealmTrackedRdfsSize();

					logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Realm {newRealm} raw data files size is: {realmTotalRdfsSize}");

					// Now we create the DataVerificationRealmattributes to hold all this information.
					DataVerificationRealmAttributes realmAttributes = new DataVerificationRealmAttributes(
						newRealm,
						resumeResult,
						realmTotalRdfsSize);

					// Use OrderedDictionary becuase of guaranteed insertion order.
					// We let the system guarantee the order of the realms.
					orderedDictionary.Add(newRealm, realmAttributes);

					// Only update the start index if its LastProcessed is greater than what we have so far
					if (resumeResult != null && resumeResult.LastProcessed > lastUsedDateTime)
					{
						logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Updating starting realm to {newRealm}. {resumeResult.LastProcessed}");
						// Keep the latest LastProcessed DateTime
						lastUsedDateTime = resumeResult.LastProcessed;
						startingIndex = currentIndex;
					}

					// Every realm counts toward the total, including realms before the start
					// index, so callers can add skipped realms to Current through HandleSkipRealm.
					totalSizeInBytes += realmTotalRdfsSize;
					currentIndex++;
				}
			}

			startingRealmIndex = startingIndex;
			return orderedDictionary;
		}

		/// <summary>
		/// Will throw if abort is detected
		/// </summary>
		/// <param name="realmGuid">The realmGuid of the realm getting processed</param>
		/// <param name="repo">The data verification repo object</param>
		/// <param name="saveRawDataFileId">The raw data file id to save to the resume file</param>
		/// <param name="saveRawDataFileOffset">The raw data file offset to save to the resume file</param>
		/// <param name="checkControllerAbort">The call back function that will check for and throw a abort</param>
		public void CheckControllerAbortAndSaveState(Guid realmGuid, RepositoryProvider repo, int saveRawDataFileId, long saveRawDataFileOffset, Action checkControllerAbort)
		{
			try
			{
				// Only OperationCanceledException leads to a saved resume point; any other
				// exception passes through untouched and nothing is saved.
				checkControllerAbort.Invoke();
			}
			catch (OperationCanceledException)    // Other errors are not necessarily consistent enough to consider them to be a file save worthy state.
			{
				try
				{
					logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Abort has been detected, saving resume file");
					// The resume file belongs to the selected realm, so the realm is switched
					// first or the position would be written to the wrong realm.
					if (repo.SelectedRealmId != realmGuid)
					{
						repo.SelectRealm(realmGuid);
					}
					// The UTC timestamp makes this realm the latest LastProcessed, so
					// SortRealmsForResume picks it as the starting realm next time.
					DataVerificationResume result = new DataVerificationResume(saveRawDataFileId, saveRawDataFileOffset, DateTime.UtcNow);
					repo.PutDataVerificationResume(result);
					logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Abort has been detected, resume file saved");
				}
				catch (Exception e)
				{
					// A failed save is only logged, so it cannot replace the cancellation that is
					// rethrown below.
					logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), $"Error occured while saving resume file: ", e);
				}

				// A bare throw rethrows the original cancellation with its stack trace, so callers
				// still see the abort.
				throw;
			}
		}

		/// <summary>
		/// Delete realm resume file
		/// </summary>
		/// <param name="repo">The data verification repo object</param>
		/// <param name="realmId">Realm to clear resume file for</param>
		public void ClearResumeFileForRealm(RepositoryProvider repo, Guid realmId)
		{
			if (repo.SelectedRealmId != realmId)
			{
				repo.SelectRealm(realmId);
			}

			// Writing null clears the realm's resume, so the next sort treats the realm as having
			// no resume details.
			repo.PutDataVerificationResume(null);
		}

		/// <summary>
		/// Will log the skipping of a given realm and mark the given realm as processed. 
		/// </summary>
		/// <param name="realmId">Realm to mark as processed</param>
		/// <param name="realmTotalRdfsSize">The given realms total rdfs size to update progress for</param>
		/// <param name="progressObject">The progress object to work with</param>
		public void HandleSkipRealm(Guid realmId, long realmTotalRdfsSize, BaseProgressObject progressObject)
		{
			logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Skipping Realm {realmId} as it was processed in a previous operation");
			// The skipped realm's full size counts as done, so the percentage stays in step with
			// the total from SortRealmsForResume.
			progressObject.Current += realmTotalRdfsSize;
			setProgressObject(progressObject);
			// For example, Current 250 and Total 1000 give 25. A zero Total gives 0 instead of
			// dividing by zero.
			FinalVerificationResults.Percentage = progressObject.Total > 0 ? (float)progressObject.Current / (float)progressObject.Total * 100f : 0;
			logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Percentage Updated: {FinalVerificationResults.Percentage}");
		}

		/// <summary>
		/// Will log a abort during realm data verification
		/// </summary>
		/// <param name="repo">The data verification repo object</param>
		/// <param name="realmId">The realm that was aborted</param>
		/// <param name="progressObject">The progress object to work with</param>
		/// <param name="resumeResult">The DataVerificationResume result for the realm</param>
		public void HandleAbortDuringRealmDataVerification(RepositoryProvider repo, Guid realmId, BaseProgressObject progressObject, DataVerificationResume resumeResult)
		{
			logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Operation was cancelled");
			FinalVerificationResults.Percentage = progressObject.Total > 0 ? (float)progressObject.Current / (float)progressObject.Total * 100f : 0;
			logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Final Percentage: {FinalVerificationResults.Percentage}");
			// Same realm switch as in CheckControllerAbortAndSaveState, so the resume is written
			// to realmId.
			if (repo.SelectedRealmId != realmId)
			{
				repo.SelectRealm(realmId);
			}

			if (resumeResult != null)
			{
				// Refreshing LastProcessed while keeping the saved file id and offset makes this
				// realm the one the next run resumes from.
				resumeResult.LastProcessed = DateTime.UtcNow;
				repo.PutDataVerificationResume(resumeResult);
			} else
            {
				logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), $"No resume result available");
			}
		}
	}
}
