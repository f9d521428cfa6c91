using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Controllers
{
  /// <summary>
  /// Operation controller that gives access to its bus transfer, instruction and keep-alive parts.
  /// </summary>
  public interface IOffsiteServerOperationController
    : IOperationController
  {
    /// <summary>
    /// The bus transfer part of this controller.
    /// </summary>
    IBusTransferOperationController GetBusTransferOperation();


    IInstructionOperationController GetInstructionOperationController();


    IKeepAliveOperationController   GetKeepAliveOperationController();

    /// <summary>
    /// Must be called from the implemented class in the End method.
    /// </summary>
    /// <param name="async"></param>
    /// <returns></returns>
    BaseOperationResult End(bool async);


    ITraceSource OperationTracer { get; }
  }
}
