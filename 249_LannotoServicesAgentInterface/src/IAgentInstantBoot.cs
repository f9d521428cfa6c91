/*
 * Instant boot is session-based. InstantBootStartSession opens a session for a VM on a host and
 * returns the id that every other per-session call takes. From there the VM can be made live or
 * discarded, its status polled, and the session retried when InstantBootIsRetryable reports true,
 * then ended.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentInstantBoot
    {
        [OperationContract]
        ServiceReturn InstantBootStartSession(HostBase host, VirtualMachineBase virtualMachine, InstantBootParameters instantBootParameters, out string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootMakeLiveVm(string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootDiscardVm(string instantBootSessionId);

        [OperationContract]
        ServiceReturn InstantBootGetSessionStatus(string instantBootSessionId, out InstantBootStatus instantBootStatus);

        /// <summary>
        /// Takes no session id and returns InstantBootData for many sessions at once, keyed by
        /// string.
        /// </summary>
        [OperationContract]
        ServiceReturn InstantBootGetSessionsStatuses(out Dictionary<string, InstantBootData> instantBootData);


        [OperationContract]
        ServiceReturn InstantBootEndSession(string instantBootSessionId);
        
        [OperationContract]
        ServiceReturn InstantBootIsRetryable(string instantBootSessionId, out bool isRetryable);
        
        [OperationContract]
        ServiceReturn InstantBootRetry(string instantBootSessionId);
    }
}
