/*
 * Manages instant boot sessions keyed by a session id. A session is started for a host and virtual
 * machine, then discarded, made live, ended or retried. Status can be queried for one session or
 * for all.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.InstantBoot
{
    public interface IInstantBootManagerProvider
    {
        /// <summary>
        /// These Async members return void, so any outcome has to be observed through the events or
        /// the status queries.
        /// </summary>
        void StartAsync(HostBase host, VirtualMachineBase virtualMachine, InstantBootParameters instantBootParameters);
        void DiscardAsync(string instantBootSessionId);
        void MakeLiveAsync(string instantBootSessionId);
        void EndSessionAsync(string instantBootSessionId);
        /// <summary>
        /// IsRetryable lets a caller test a session before calling Retry on it.
        /// </summary>
        bool IsRetryable(string instantBootSessionId);
        void Retry(string instantBootSessionId);

        InstantBootStatus InstantBootGetSessionStatus(string instantBootSessionId);
        Dictionary<string, InstantBootData> InstantBootGetSessionsData();
        /// <summary>
        /// Identifies the virtual machine by its system id together with a cluster id.
        /// </summary>
        bool InstantBootAlreadyActive(string virtualMachineSystemId, string clusterId);

        event EventHandler<InstantBootCallReadyEventArgs> InstantBootCallReadyHandler;
        event EventHandler<InstantBootStatusesReadyEventArgs> InstantBootStatusesReadyHandler;
    }
}
