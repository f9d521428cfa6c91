/*
 * Controls a single job operation. It offers start, abort, pause with a seconds argument that
 * defaults to 0, and resume, each with a matching pending-state check. Capability flags, readiness
 * and busy state, settable event triggers, and getters for throttle, status, progress, results and
 * errors complete the contract.
 */
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Controllers
{
    public interface IOperationController
    {
        // public members
        Job Job { get; }
        bool SupportsAbort { get; }
        bool SupportsProgress { get; }
        bool SuportsPause { get; }
        bool IsBusy { get; }
        bool IsReady { get; }

        /// <summary>
        /// The event triggers are read-write properties, so whoever holds the controller can attach
        /// or replace them after it is created.
        /// </summary>
        JobEventTrigger StartedEvent { get; set; }
        JobEventTrigger ReadyEvent { get; set; }
        MessageEventTrigger MessageEvent { get; set; }


        // operation control
        void Start();
        void Abort();
        void Pause(int seconds = 0);
        void Resume();

        bool IsAbortPending();
        bool IsPausePending();
        bool IsResumePending();
        int GetThrottle();

        OperationControllerStatus GetOperationStatus();
        BaseProgressObject GetProgress();
        BaseOperationResult GetResults();
        List<ErrorMessage> GetErrors();

    }
}
