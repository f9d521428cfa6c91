/*
 * Creates the operation controller for a job from a logger, a remote flag and an optional invoker
 * address.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
    public interface IOperationControllerManager
    {
        IOffsiteServerOperationController GetOperationControllerInstance(ILogProvider logProvider, Job job, bool remote, string remoteInvokerAddress = "");
    }
}
