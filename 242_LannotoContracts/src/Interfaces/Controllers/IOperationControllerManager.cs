/*
 * Maps a job to its operation controller and its preloaded configuration, and looks up a host name
 * for a moved virtual machine by operation type and host id.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;

namespace Lannoto.Contracts.Interfaces.Controllers
{
    public interface IOperationControllerManager
    {
        IOperationController GetOperationControllerInstance(Job job);
        BasePreloadedConfig GetControllerConfiguration(Job job);
        string GetVirtualMachineMovedHostName(JobOperationType jobOperationType, string hostId, string virtualMachineSystemId = "");
    }
}
