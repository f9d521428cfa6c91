/*
 * Client calls that drive a job on the offsite server for one session: start it with its details,
 * send it instructions, read its status and end it to get its result. Each method opens a
 * connection through the inherited helper with the Long timeout and assigns the response inside
 * the callback. If the callback never runs, the method returns null.
 */
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Providers.OffsiteServer.Client.ClientProxies
{
    public class JobsProxy
        : BaseProxy, IJobsProxy
    {
        public JobsProxy(ProxyClientConfig proxyClientConfig, ILogProvider logProvider)
            : base(proxyClientConfig, logProvider)
        {
        }

        /// <summary>
        /// The async flag is forwarded to the server unchanged; the server decides how it changes
        /// the reply.
        /// </summary>
        public StartJobResponse StartJob(ControlConnectionDetails connectionDetails, JobDetails jobDetails, string sessionId, bool async)
        {
            StartJobResponse response = null;

            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                response = ((IOffsiteServerRestService)serviceProxy).StartJob(sessionId, async, jobDetails);
            }, null, ServiceTimeoutType.Long);

            return response;
        }

        /// <summary>
        /// Sends an instruction to the job started under the same session id; the async flag is
        /// passed through as in StartJob.
        /// </summary>
        public InstructionResponse SendInstruction(ControlConnectionDetails connectionDetails, Instruction instruction, string sessionId, bool async)
        {
            InstructionResponse response = null;

            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                response = ((IOffsiteServerRestService)serviceProxy).SendInstructionToJob(sessionId, async, instruction);
            }, null, ServiceTimeoutType.Long);

            return response;
        }

        /// <summary>
        /// Ends the session's job and returns its result response, or null if the callback never
        /// ran.
        /// </summary>
        public JobResultResponse EndJob(ControlConnectionDetails connectionDetails, string sessionId, bool async)
        {
            JobResultResponse response = null;

            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                response = ((IOffsiteServerRestService)serviceProxy).EndJob(sessionId, async);
            }, null, ServiceTimeoutType.Long);

            return response;
        }

        /// <summary>
        /// Reads the job status and takes no async flag; it still uses the Long timeout.
        /// </summary>
        public JobStatusResponse GetJobStatus(ControlConnectionDetails connectionDetails, string sessionId)
        {
            JobStatusResponse response = null;

            this.offsiteServerProxy.OpenConnection(connectionDetails, (serviceProxy) =>
            {
                response = ((IOffsiteServerRestService)serviceProxy).GetJobStatus(sessionId);
            }, null, ServiceTimeoutType.Long);

            return response;
        }
    }
}
