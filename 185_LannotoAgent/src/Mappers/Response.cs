/*
 * Builds AgentServiceReturn values that carry a result code and, when error details are supplied,
 * an ErrorMessage. Both overloads leave ReturnMessage unset when there is nothing to report. Both
 * use the current UTC time when no error time is passed.
 */
namespace Lannoto.Agent.Mappers
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Contracts.Data.Messages;

    public static class Response
    {
        public static AgentServiceReturn Map(AgentServiceReturnResult returnResult, Exception ex = null, DateTime? errorTime = null, string jobId = "")
        {
            var fault = new AgentServiceReturn { ReturnResult = returnResult };

            if (ex != null)
            {
                var time = errorTime ?? DateTime.UtcNow;
                var message = new ErrorMessage();
                // In this overload ErrorMessage.BuildFromException fills in the time, exception
                // details and job id.
                message.BuildFromException(time, ex, jobId);
                fault.ReturnMessage = message;
            }

            return fault;
        }

        public static AgentServiceReturn Map(AgentServiceReturnResult returnResult, IEnumerable<ErrorMessageItem> errorItems, DateTime? errorTime = null, string jobId = "")
        {
            var fault = new AgentServiceReturn { ReturnResult = returnResult };

            // Only null skips the message, so an empty sequence still attaches an ErrorMessage
            // with a time and job id.
            if (errorItems != null)
            {
                var time = errorTime ?? DateTime.UtcNow;
                // Unlike the exception overload, time and job id are set directly here and the
                // supplied items are appended afterwards.
                var message = new ErrorMessage { ErrorTime = time, JobId = jobId };

                message.AddItemRange(errorItems);

                fault.ReturnMessage = message;
            }

            return fault;
        }
    }
}
