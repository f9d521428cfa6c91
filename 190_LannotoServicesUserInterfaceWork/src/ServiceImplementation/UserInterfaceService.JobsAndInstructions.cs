/*
 * Service operations that go through the agent connection in `proxy` to list finished jobs, abort
 * a job, verify instructions and send instructions in batches. Each call opens a connection with
 * `Session.Instance.AgentServiceConnectionDetails` and passes `Session.Instance.SessionToken`,
 * then wraps the outcome in a `SimpleResponse` through `ResponseMapper`. Both job-history methods
 * merge results into the shared `Session.Instance.ArchiveList` under a lock, then return the whole
 * list as JSON, sorted by operation time. `GetCompletedJobs` and `GetCompletedJobSets` share
 * `ArchivedJobsQueryToken`, so a refresh in either one makes the next `GetCompletedJobs` start a
 * fresh history query.
 */
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Services;
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System.Security.Cryptography;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Constants;
using System.ServiceModel.Web;
using Lannoto.Common.Encryption;
using Lannoto.Resources.Strings;
using Lannoto.Common.Error;
using Lannoto.Services.Agent.Interface;
using Lannoto.Base;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Base.Security;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
  public partial class UserInterfaceService : IUserInterfaceService
  {
	  /// <summary>
	  /// Pages through job history using a server-side query token kept in the session, merges each
	  /// page into the session archive list, and returns the full list mapped to `JobBrief` as
	  /// JSON.
	  /// </summary>
	  public SimpleResponse GetCompletedJobs(bool refresh)
	  {
		  // A refresh discards the stored token, so the branch below always calls
		  // `BeginJobHistoryQuery` and starts a new query.
		  if (refresh)
			  Session.Instance.ArchivedJobsQueryToken = null;

		  ServiceReturn archiveResult = null;
		  var jobList = new List<JobBrief>();

		  try
		  {
			  proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
			  {
				  // With no token a query is begun; with a token it is first checked with
				  // `IsJobHistoryQueryTokenValid` and replaced when the agent reports it invalid,
				  // so later calls use a live token.
				  if (string.IsNullOrEmpty(Session.Instance.ArchivedJobsQueryToken))
				  {
					  string tokenResult;
					  archiveResult = serviceProxy.BeginJobHistoryQuery(Session.Instance.SessionToken, out tokenResult);
					  Session.Instance.ArchivedJobsQueryToken = tokenResult;
				  }
				  else
				  {
					  bool tokenValid;
					  archiveResult = serviceProxy.IsJobHistoryQueryTokenValid(Session.Instance.SessionToken, Session.Instance.ArchivedJobsQueryToken, out tokenValid);
					  if (!tokenValid)
					  {
						  string tokenResult;
						  archiveResult = serviceProxy.BeginJobHistoryQuery(Session.Instance.SessionToken, out tokenResult);
						  Session.Instance.ArchivedJobsQueryToken = tokenResult;
					  }
				  }

				  // If beginning or validating the query fails, nothing is fetched and `jobList`
				  // stays empty, which the failure response then carries as "[]".
				  if (archiveResult.ReturnResult == ServiceReturnResult.Success)
				  {
					  List<ArchivedJob> jobHistory;

					  // Once the archive list has entries, only entries newer than those already
					  // fetched are requested; an empty list asks for the next page instead; both
					  // take at most 50 entries per call.
					  if (Session.Instance.ArchiveList.Any())
					  {
						  bool noMoreJobsAvailable;
						  archiveResult = serviceProxy.GetNewJobHistoryEntries(Session.Instance.SessionToken, Session.Instance.ArchivedJobsQueryToken, out jobHistory, out noMoreJobsAvailable, 50);
					  }
					  else
					  {
						  bool noMoreJobsAvailable;
						  archiveResult = serviceProxy.GetNextJobHistoryEntries(Session.Instance.SessionToken, Session.Instance.ArchivedJobsQueryToken, out jobHistory, out noMoreJobsAvailable, 50);
					  }

					  if (jobHistory != null)
					  {
						  // Entries whose job result is `NoNewData` are dropped before merging, so
						  // they never reach the archive list.
						  jobHistory = jobHistory.Where(x => x.OperationResult.JobResult != BaseResult.NoNewData).ToList();
						  lock (Session.Instance.ArchiveList)
						  {
							  // On refresh, each fetched job replaces any stored entry whose ID
							  // matches ignoring case; e.g. a stored "abc" is removed and the
							  // fetched "ABC" added, which keeps the newer state of a job already
							  // listed.
							  if (refresh)
							  {
								  foreach (var job in jobHistory)
								  {
									  var jobId = job.ID;
									  var duplicates = Session.Instance.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));
									  var duplicateJobIds = duplicates.Select(duplicateJob => duplicateJob.ID).ToList();

									  Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
									  Session.Instance.ArchiveList.Add(job);
								  }

							  }
							  else
							  {
								  // Without refresh, existing entries win: a fetched job is added
								  // only when no stored ID equals it exactly, a case-sensitive
								  // check unlike the refresh branch.
								  foreach (var archivedJob in jobHistory.Where(archivedJob => Session.Instance.ArchiveList.All(x => x.ID != archivedJob.ID)))
									  Session.Instance.ArchiveList.Add(archivedJob);
							  }
						  }
					  }

					  lock (Session.Instance.ArchiveList)
					  {
						  // The whole accumulated list is returned on every call, not just this
						  // page, ordered by `OperationTime` ascending.
						  jobList.AddRange(Session.Instance.ArchiveList
							  .OrderBy(s => s.OperationTime)
							  .Select(x => JobMapper.MapArchived(x, logProvider)));

					  }
				  }
			  });

			  // A non-success result still sends the list gathered so far inside the failure
			  // response, as a page-level warning.
			  return archiveResult.ReturnResult != ServiceReturnResult.Success
				  ? ResponseMapper.MapFail(
					  "ALTERR_USERINTERFACESERVICE_033",
					  archiveResult.ReturnResult,
					  ErrorDisplayType.PageAlert,
					  ErrorMessageSeverity.Warning,
					  JsonConvert.SerializeObject(jobList), logProvider, MethodBase.GetCurrentMethod().Name, archiveResult)
				  : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(jobList));
		  }
		  catch (Exception ex)
		  {
			  logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
			  // Exceptions, including those thrown by the connection, become an error-severity
			  // failure whose payload is whatever `jobList` held when the exception occurred.
			  return ResponseMapper.MapFail(
				  "ALTERR_USERINTERFACESERVICE_034",
				  ServiceReturnResult.Error,
				  ErrorDisplayType.PageAlert,
				  ErrorMessageSeverity.Error,
				  JsonConvert.SerializeObject(jobList));
		  }
	  }

	  /// <summary>
	  /// Fetches up to 50 job-history sets in one call without a query token and merges them into
	  /// the same session archive list as `GetCompletedJobs`.
	  /// </summary>
	  public SimpleResponse GetCompletedJobSets(bool refresh)
	  {
		  // This clears the token that `GetCompletedJobs` uses, even though this method never
		  // reads it.
		  if (refresh)
			  Session.Instance.ArchivedJobsQueryToken = null;

		  ServiceReturn archiveResult = null;
		  var jobList = new List<JobBrief>();

		  try
		  {
			  proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
			  {
				  List<ArchivedJob> jobHistory;

				  archiveResult = serviceProxy.GetJobHistorySets(Session.Instance.SessionToken, out jobHistory, 50);

				  // A null history from the agent skips the merge but the existing archive list is
				  // still returned below.
				  if (jobHistory != null)
				  {
					  jobHistory = jobHistory.Where(x => x.OperationResult.JobResult != BaseResult.NoNewData).ToList();
					  lock (Session.Instance.ArchiveList)
					  {
						  // Same merge rules as `GetCompletedJobs`: refresh replaces
						  // case-insensitive ID matches, otherwise only exactly-new IDs are added.
						  if (refresh)
						  {
							  foreach (var job in jobHistory)
							  {
								  var jobId = job.ID;
								  var duplicates = Session.Instance.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));
								  var duplicateJobIds = duplicates.Select(duplicateJob => duplicateJob.ID).ToList();

								  Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
								  Session.Instance.ArchiveList.Add(job);
							  }

						  }
						  else
						  {
							  foreach (var archivedJob in jobHistory.Where(archivedJob => Session.Instance.ArchiveList.All(x => x.ID != archivedJob.ID)))
								  Session.Instance.ArchiveList.Add(archivedJob);
						  }
					  }
				  }

				  // Unlike `GetCompletedJobs`, the list is built even when the agent call failed,
				  // so a failure response can still carry earlier entries.
				  lock (Session.Instance.ArchiveList)
				  {
					  jobList.AddRange(Session.Instance.ArchiveList
						  .OrderBy(s => s.OperationTime)
						  .Select(x => JobMapper.MapArchived(x, logProvider)));

				  }

			  });

			  return archiveResult.ReturnResult != ServiceReturnResult.Success
				  ? ResponseMapper.MapFail(
					  "ALTERR_USERINTERFACESERVICE_033",
					  archiveResult.ReturnResult,
					  ErrorDisplayType.PageAlert,
					  ErrorMessageSeverity.Warning,
					  JsonConvert.SerializeObject(jobList), logProvider, MethodBase.GetCurrentMethod().Name, archiveResult)
				  : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(jobList));
		  }
		  catch (Exception ex)
		  {
			  logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
			  return ResponseMapper.MapFail(
				  "ALTERR_USERINTERFACESERVICE_034",
				  ServiceReturnResult.Error,
				  ErrorDisplayType.PageAlert,
				  ErrorMessageSeverity.Error,
				  JsonConvert.SerializeObject(jobList));
		  }
	  }

    /// <summary>
    /// Asks the agent to abort one job; the job ID is echoed as the payload on success and on both
    /// failure paths.
    /// </summary>
    public SimpleResponse AbortJob(string jobId)
    {
      try
      {
        ServiceReturn result = null;
        proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => result = serviceProxy.AbortJob(Session.Instance.SessionToken, jobId));

        return result.ReturnResult != ServiceReturnResult.Success
                 ? ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_037",
                   result.ReturnResult,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   jobId, logProvider, MethodBase.GetCurrentMethod().Name, result)
                 : ResponseMapper.MapSuccess(jobId);
      }
      catch (Exception ex)
      {
        logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_038",
          ServiceReturnResult.Error,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error,
          jobId);
      }
    }

    public SimpleResponse VerifyInstructions(List<InstructionBrief> instructions)
    {
      try
      {
        // The VM identifiers are taken from the list before the call, because the agent receives
        // the list by `ref` and may replace it.
        var clusterVmIdentifiers = instructions.Select(x => x.ClusterVmIdentifier).ToList();

        // Whatever list the agent leaves in `instructions` is what gets serialized back, so
        // verification results arrive in the same DTOs.
        proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.VerifyInstructions(Session.Instance.SessionToken, clusterVmIdentifiers, ref instructions));

        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(instructions));
      }
      catch (Exception ex)
      {
        logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        // Any exception, including a null `instructions` list failing in `Select`, yields an error
        // with an empty payload.
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_040",
          ServiceReturnResult.Error,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error,
          "");
      }
    }

    /// <summary>
    /// Splits instructions into numbered batches of 50, copies any disk-seed files into an
    /// agent-provided seed folder with one subfolder per batch, rewrites each seed to point at its
    /// copy, then submits each batch. The success payload is a JSON boolean that is true when any
    /// step reported an error.
    /// </summary>
    public SimpleResponse SendInstructions(IEnumerable<InstructionBrief> instructions)
    {
      try
      {
        var hasErrors = false;
        var oneOrMoreRequestsFailed = false;
        var finalResult = new ServiceReturn();

        var instructionBriefs = instructions.ToList();

        // Batch keys start at 1 and also name the per-batch seed subfolders.
        var instructionBatches = new Dictionary<int, List<InstructionBrief>>();

        var batchCount = 0;
        var batchNumber = 1;
        // One timestamp is taken up front and sent with every batch, so all batches of a call
        // share the same instruction date.
        var currentInstructionDate = DateTime.Now;

        foreach (var instructionBrief in instructionBriefs)
        {
          // The counter wraps after 50 items; e.g. 120 instructions give batch 1 with 50, batch 2
          // with 50 and batch 3 with 20. An empty input gives no batches, but the seed folder is
          // still requested.
          if (batchCount == 50)
          {
            batchCount = 0;
            batchNumber++;
          }

          if (!instructionBatches.ContainsKey(batchNumber))
            instructionBatches.Add(batchNumber, new List<InstructionBrief>());

          instructionBatches[batchNumber].Add(instructionBrief);
          batchCount++;
        }

        var seedFolderCreated = false;

        //drop the initial seed data into the temp folder
        proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
        {
          //It's quite possible that a single instruction could contain a disk seed
          ServiceReturn tempSeedFolderResult;

          do
          {
            // The agent decides the seed folder path; if it cannot create it, nothing is copied or
            // sent and `hasErrors` is set.
            tempSeedFolderResult = serviceProxy.CreateLannotoSeedFolder(Session.Instance.SessionToken, out string seedFolderPath);

            if (tempSeedFolderResult.ReturnResult != ServiceReturnResult.Success)
            {
              hasErrors = true;
              break;
            }

            var seedFolder = new DirectoryInfo(seedFolderPath);

            foreach (var batch in instructionBatches)
            {
              //it's quite likely that a batch won't contain a disk seed, only create a folder if we need it
              var hasDiskSeed = batch.Value.Any(b =>
              b.ChainStorage.ChainStorageLocations.Any(cl => cl.BaseFileSeeding != null));

              // The root seed folder is wiped and recreated at most once, on the first batch that
              // has a seed, so batches without seeds leave the folder alone.
              if (hasDiskSeed && !seedFolderCreated)
              {
                if (seedFolder.Exists)
                  seedFolder.Delete(true);

                //we only want top create the folder once
                seedFolderCreated = true;
                seedFolder.Create();
              }

              //create a folder for each batch
              var seedSubFolderForBatch = Path.Combine(seedFolder.FullName, batch.Key.ToString());
              var seedSubFolderInfoForBatch = new DirectoryInfo(seedSubFolderForBatch);

              // A batch subfolder is only cleared and recreated when that batch has a seed;
              // otherwise its path is computed but never touched.
              if (hasDiskSeed && seedSubFolderInfoForBatch.Exists)
                seedSubFolderInfoForBatch.Delete(true);

              if (hasDiskSeed)
                seedSubFolderInfoForBatch.Create();

              foreach (var b in batch.Value)
              {
                //if the instruction has a disk seed then copy the file over into the seed folder location for this instruction
                foreach (var chainLocation in b.ChainStorage.ChainStorageLocations)
                {
                  if (chainLocation.BaseFileSeeding == null)
                    continue;

                  var chainStorageId = chainLocation.ID;
                  var chainLocationId = chainLocation.BackupItemLocation.ID;

                  //create a folder for the chain location
                  var chainLocationSeedFolderPath = Path.Combine(seedSubFolderInfoForBatch.FullName, $"{chainStorageId}-{chainLocationId}");
                  var chainLocationInfo = new DirectoryInfo(chainLocationSeedFolderPath);

                  // This delete is non-recursive, so a leftover folder that still has files throws
                  // and ends the whole call in the catch block.
                  if (chainLocationInfo.Exists)
                    chainLocationInfo.Delete();

                  chainLocationInfo.Create();

                  //remove the rdf from the dto and set in the stream info
                  var streamInfo = new InstructionServiceStreamInfo
                  {
                    FirstChunkBaseFile = chainLocation.BaseFileSeeding,
                  };

                  //an rdf seeding needs to account for direct dr as the seeding can be specified as the instruction uses
                  //direct copy - the issue is that we need the source path of the rdf to derive it, as well as the source path
                  //which specifies what is the source folder in the incremental chain for the direct copy
                  if(b.BackupType == BackupType.Differential && chainLocation.BaseFileSeeding.IsRdfFile)
                  {
                    streamInfo.RdfPathSourceVolume = chainLocation.BaseFileSeeding.RdfPathSourceVolume;
                    streamInfo.SourcePathVolumeChainZero = chainLocation.BaseFileSeeding.ChainZeroSourcePath;
                  }

                  // An instruction without a VM instance uses "1" as the instance part of the
                  // resolved seed file name.
                  var vmInstance = "1";

                  if (b.VmInstance is not null)
                    vmInstance = b.VmInstance.ID;

                  // Only the file name is taken from the chain-root path resolved for a `Seeding`
                  // backup; the file itself is placed in the chain-location folder just created.
                  var seedStreamPath = PathResolver.ResolveDataFilePath(PathResolverEntries.ChainRoot, b.ClusterVmIdentifier, b.ClusterDisplayName, vmInstance, 0, chainStorageId, b.ChainZeroStartTime, BackupType.Seeding, 1, false);
                  var fileName = Path.GetFileName(seedStreamPath);
                  var seedFilePath = Path.Combine(chainLocationInfo.FullName, fileName);

                  // The copy uses its own connection while the outer one stays open, and the
                  // stream info carries the seeding object as the first chunk source.
                  var fileCopyResult = proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (s) => s.CopyDataStream(Session.Instance.SessionToken, streamInfo, seedFilePath));

                  // A failed copy stops this instruction's remaining locations; the checks after
                  // the loops then stop this batch's instructions and all later batches, so none
                  // of them is sent.
                  if (fileCopyResult.ReturnResult != ServiceReturnResult.Success)
                  {
                    hasErrors = true;
                    break;
                  }

                  //redirecting the seed to our new location
                  var seed = chainLocation.BaseFileSeeding;
                  // The seed now points to the copied file under the batch folder and `File` is
                  // cleared, so the submitted DTO references the path instead of carrying file
                  // data.
                  seed.SourcePath = Path.Combine(seedSubFolderForBatch, $"{chainStorageId}-{chainLocationId}", fileName);
                  seed.ChainLocationId = chainLocationId;
                  seed.File = null;
                }

                if (hasErrors)
                  break;
              }

              if (hasErrors)
                break;

                // The identifiers sent with each batch come only from that batch's instructions.
                var clusterVmIdentifier = batch.Value.Select(s => s.ClusterVmIdentifier).ToList();

                //send the batch off to the agent for set
                ServiceReturn instructionResult;

                // A `HigherVersion` reply resets the session and resends the same batch, repeating
                // for as long as the agent keeps returning it.
                do
                {
                  // The first instruction decides whether the whole batch goes as a retention
                  // instruction or as normal instructions.
                  if (batch.Value.First().BackupType == BackupType.Retention)
                    instructionResult = serviceProxy.SetRetentionInstruction(Session.Instance.SessionToken, clusterVmIdentifier, currentInstructionDate, batch.Value);
                  else
                    instructionResult = serviceProxy.SetInstructions(Session.Instance.SessionToken, clusterVmIdentifier, currentInstructionDate, batch.Value);

                  if (instructionResult.ReturnResult == ServiceReturnResult.HigherVersion)
                    Session.Reset();
                } while (instructionResult.ReturnResult == ServiceReturnResult.HigherVersion);

                // A failure other than UserInterfaceError sets oneOrMoreRequestsFailed and moves
                // on to the next batch. A UserInterfaceError sets hasErrors, and the check below
                // then stops the remaining batches.
                if (instructionResult.ReturnResult == ServiceReturnResult.Success)
                  continue;

                //if one request failed then just set the flag to refelect that and move on to the next batch
                if (instructionResult.ReturnResult != ServiceReturnResult.UserInterfaceError)
                {
                  // A general failure only marks the result and lets the remaining batches be
                  // sent.
                  oneOrMoreRequestsFailed = true;
                  continue;
                }

                //if it was a user interface error then set the flag and final result will denote the issue raised
                hasErrors = true;

              // This check stops later batches after a `UserInterfaceError`.
              if (hasErrors)
                break;
            }
          } while (tempSeedFolderResult.ReturnResult == ServiceReturnResult.DirectoryIsNotEmpty);
        }, null, ServiceTimeoutType.Long);

        // The failure path depends on `finalResult`, not on the batch flags; batch outcomes are
        // reported only through the boolean in the success payload.
        return finalResult.ReturnResult != ServiceReturnResult.Success
                 ? ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_041",
                   finalResult.ReturnResult,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   "", logProvider, MethodBase.GetCurrentMethod().Name, finalResult)
                 : ResponseMapper.MapSuccess(JsonConvert.SerializeObject(hasErrors || oneOrMoreRequestsFailed));
      }
      catch (Exception ex)
      {
        // Exceptions from the folder operations, path resolution or the connections are logged and
        // returned as an error with an empty payload.
        logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
        return ResponseMapper.MapFail(
          "ALTERR_USERINTERFACESERVICE_042",
          ServiceReturnResult.Error,
          ErrorDisplayType.PageAlert,
          ErrorMessageSeverity.Error,
          "");
      }
    }
  }
}
