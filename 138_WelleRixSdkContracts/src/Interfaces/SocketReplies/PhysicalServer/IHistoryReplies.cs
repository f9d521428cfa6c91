using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.History;
using WelleRix.Contracts.Dto.InstructionResponses;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer
{
    /// <summary>
    /// Physical-server replies that return past operations and past errors. The two histories use
    /// different result types, OperationHistoryResults and ErrorHistoryResult, so they are not
    /// interchangeable.
    /// </summary>
    public interface IHistoryReplies
    {
        /// <summary>
        /// Reply to the instruction to retrieve the operation history.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="operationHistoryResults">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveOperationHistory(InstructionContext instructionContext,
            OperationHistoryResults operationHistoryResults);

        /// <summary>
        /// Reply to the instruction to retrieve the operation history.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="operationHistoryResults">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveOperationHistoryAsync(InstructionContext instructionContext,
                                                                        OperationHistoryResults operationHistoryResults);

        /// <summary>
        /// Reply to the instruction to retrieve the error history.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="errorHistoryResult">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        CloudReturnResult ReplyToRetrieveErrorHistory(InstructionContext instructionContext,
            ErrorHistoryResult errorHistoryResult);

        /// <summary>
        /// Reply to the instruction to retrieve the error history.
        /// </summary>
        /// <param name="instructionContext">Context of the instruction, used to reply.</param>
        /// <param name="errorHistoryResult">Response of the instruction.</param>
        /// <returns>A result to indicate if the request was processed successfully.</returns>
        Task<CloudReturnResult> ReplyToRetrieveErrorHistoryAsync(InstructionContext instructionContext,
                                                                        ErrorHistoryResult errorHistoryResult);
    }
}
