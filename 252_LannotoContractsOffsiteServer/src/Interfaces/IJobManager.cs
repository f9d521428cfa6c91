using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
  /// <summary>
  /// Per-session job coordination: every session-scoped call takes the sessionId the job was added
  /// or enqueued under.
  /// </summary>
  public interface IJobManager
  {
    #region Public methods
    void EnqueueJob(string sessionId, Job job);


    /// <summary>
    /// When async is true the call returns before the job finishes; the client protocol version
    /// comes with the job so the reply can match the client.
    /// </summary>
    void AddJob(string sessionId, bool async, Job job, ProductProtocolVersion clientProtocolVersion);


    JobStatusResponse GetJobStatus(string sessionId);


    /// <summary>
    /// Ends the session's job and returns its result; async has the same meaning as in AddJob.
    /// </summary>
    JobResultResponse EndJob(string sessionId, bool async);


    InstructionResponse SendInstruction(string sessionId, bool async, Instruction instruction);


    StartBusTransferResponse StartBusTransfer(string sessionId);


    /// <summary>
    /// Hands an incoming TCP connection to whichever session's bus transfer it belongs to.
    /// </summary>
    void RouteBusTcpClient(TcpClient tcpClient);


    IEnumerable<ProgressContainer> GetProgress();


    void Abort(Job job);


    void UpdateLastCompletionTime(DateTime date);


    DateTime GetLastCompletionTime();


    // not ideal to call just this
    // should only be needed for updates to auto udpate
    // should run as soon as possible after start so we
    // can prohibit updates during that process in the event
    // of a hotfix installation potential.
    void UpdateWorkerDetails();
    
    #endregion // Public methods
  }
}
