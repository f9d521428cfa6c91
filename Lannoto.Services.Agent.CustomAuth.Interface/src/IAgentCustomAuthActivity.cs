using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's view of the activity of every host: whether a VM is busy with a job of the same
    /// type on another host of its cluster.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthActivity
    {
        [OperationContract]
        ServiceReturn<bool> VirtualMachineHasActivityOnAnotherHost(string clusterId, string virtualMachineSystemId, string hostId, JobType jobType);

        // The activity that a managed agent broadcasts to the agent managing it (151's
        // ActivityBroadcast); the agent (221) keeps it in its activity state cache.
        [OperationContract]
        ServiceReturn BroadcastReplace(List<ProgressContainer> progressContainers);

        [OperationContract]
        ServiceReturn BroadcastUpdate(List<ProgressContainer> progressContainers);

        [OperationContract]
        ServiceReturn BroadcastRemove(List<ProgressContainer> progressContainers);

        [OperationContract]
        ServiceReturn<List<string>> BroadcastKeepAlive(List<string> jobIds);
    }
}
