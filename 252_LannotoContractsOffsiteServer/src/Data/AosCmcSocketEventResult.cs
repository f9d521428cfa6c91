using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    /// <summary>
    /// Result of handling one event from the cloud management console socket.
    /// </summary>
    public class AosCmcSocketEventResult
    {
        public AosCloudResult CloudReturnResult { get; set; }

        public InstructionContext InstructionContext { get; set; }

        /// <summary>
        /// Set when the local state must be fully synchronised with the console again.
        /// </summary>
        public bool ResyncRequired { get; set; }

        public bool IsErrorCode { get; set; }

        /// <summary>
        /// Resync and error flags default to false, so only callers that need them pass them.
        /// </summary>
        public AosCmcSocketEventResult(AosCloudResult cloudReturnResult, InstructionContext instructionContext, bool resyncRequired = false, bool isErrorCode = false)
        {
            CloudReturnResult = cloudReturnResult;
            InstructionContext = instructionContext;
            ResyncRequired = resyncRequired;
            IsErrorCode = isErrorCode;
        }
    }
}
