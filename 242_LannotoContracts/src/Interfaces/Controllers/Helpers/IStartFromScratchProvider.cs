/*
 * Declares a reset driven by a ResetCorruptionDetail and a status check driven by
 * StartFromScratchStatusParameters.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IStartFromScratchProvider
    {
        void StartFromScratch(ResetCorruptionDetail resetDetail);
        void CheckSFS(StartFromScratchStatusParameters startFromScratchStatusParameters);
    }
}
