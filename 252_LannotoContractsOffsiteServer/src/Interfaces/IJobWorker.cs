/*
 * Runs the jobs of one session, named by SessionId: Begin and End take an async flag, End returns
 * the job result, and callers can query status, list or peek jobs, read progress or abort one.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  /// <summary>
  /// Inherits instruction processing and bus-transfer control, so a worker serves wherever either
  /// controller is expected.
  /// </summary>
  public interface IJobWorker : IInstructionOperationController, IBusTransferOperationController
  {
    #region Public methods
    event EventHandler ReadyEvent;


    string SessionId { get; }


    void Begin(bool async);


    JobResultResponse End(bool async);


    JobStatusResponse GetJobStatus();


    IEnumerable<Job> GetJobs();


    IEnumerable<ProgressContainer> GetProgress();


    Job Peek();


    bool Abort(Job job);

    #endregion
  }
}
