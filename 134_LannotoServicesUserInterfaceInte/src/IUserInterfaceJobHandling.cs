using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// Service contact for Job Handling
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceJobHandling
    {
        /// <summary>
        /// Gets the completed jobs.
        /// </summary>
        /// <param name="refresh">if set to <c>true</c> [refresh].</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetCompletedJobs(bool refresh);

        /// <summary>
        /// Gets the completed job sets.
        /// </summary>
        /// <param name="refresh">if set to <c>true</c> [refresh].</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetCompletedJobSets(bool refresh);

        /// <summary>
        /// Aborts the job.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortJob(string jobId);

        /// <summary>
        /// Verifies the instructions.
        /// </summary>
        /// <param name="instructions">The instructions.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse VerifyInstructions(List<InstructionBrief> instructions);

        /// <summary>
        /// Sends the instructions to the backend. No body style is set, so the default Bare style
        /// applies and the JSON request body is the instruction array itself, not an object
        /// wrapping it. Bare style allows only one body parameter, so adding a second one means
        /// switching to WrappedRequest, which changes the JSON shape every caller must send.
        /// Callers also get the operation's URI from its method name, so renaming it breaks them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SendInstructions(IEnumerable<InstructionBrief> instructions);
    }
}
