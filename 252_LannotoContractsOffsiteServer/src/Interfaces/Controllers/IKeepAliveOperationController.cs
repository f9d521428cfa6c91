/*
 * Started with its owning operation controller; answers client keep-alives with an
 * InstructionResponse.
 */
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Controllers
{
  public interface IKeepAliveOperationController
  {
    void Start(IOffsiteServerOperationController operationController);


    InstructionResponse HandleKeepAliveFromClient();
  }
}
