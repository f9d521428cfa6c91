/*
 * Builds SubAgentServiceReturn values that carry a result code and, when an error is supplied, an
 * ErrorMessage stamped with a time and job id.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Messages;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Mappers
{
    public static class Response
    {
        public static SubAgentServiceReturn Map(SubAgentServiceReturnResult returnResult, Exception ex = null, DateTime? errorTime = null, String jobId = "")
        {
            var result = new SubAgentServiceReturn
            {
                ReturnResult = returnResult
            };

            // With no exception the return carries only the result code and ReturnMessage stays
            // unset.
            if (ex != null)
            {
                // The time defaults to the current UTC time when the caller gives none, so a
                // missing errorTime stamps the message at the moment of mapping.
                var eventTime = errorTime ?? DateTime.UtcNow;
                var returnMessage = new ErrorMessage();
                returnMessage.BuildFromException(eventTime, ex, jobId);

                result.ReturnMessage = returnMessage;
            }
            return result;
        }

        public static SubAgentServiceReturn Map(SubAgentServiceReturnResult returnResult, IEnumerable<ErrorMessageItem> errorItems, DateTime? errorTime = null, String jobId = "")
        {
            var result = new SubAgentServiceReturn
            {
                ReturnResult = returnResult
            };

            // A null sequence gives no message, but an empty non-null sequence still creates an
            // ErrorMessage with no items.
            if (errorItems != null)
            {
                var eventTime = errorTime ?? DateTime.UtcNow;
                // Unlike the exception overload, time and job id are set directly here instead of
                // through BuildFromException.
                var returnMessage = new ErrorMessage()
                {
                    ErrorTime = eventTime,
                    JobId = jobId
                };

                returnMessage.AddItemRange(errorItems);

                result.ReturnMessage = returnMessage;
            }
            return result;
        }
    }
}
