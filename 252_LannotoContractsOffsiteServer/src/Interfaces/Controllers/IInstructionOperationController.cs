using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Controllers
{
  /// <summary>
  /// Instructions change a job's state or read its progress.
  /// </summary>
  public interface IInstructionOperationController
  {
    /// <summary>
    /// Affects job by changing it state or status or just getting it progress information.
    /// </summary>
    /// <param name="instruction"></param>
    /// <returns></returns>
    InstructionResponse ProcessInstruction(Instruction instruction, bool async);
  }
}
