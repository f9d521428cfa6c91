/*
 * Base for service responses: an error code, message, additional details and nested exception
 * information, where an empty error code means success. ThrowIfError logs a failed response and
 * turns it back into an exception. The Exception constructor builds a failed response from a
 * caught exception.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class BaseResponse : ILoggable
    {
        [DataMember]
        public string ErrorCode { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public string ErrorAdditionalDetails { get; set; }
        [DataMember]
        public ExceptionInfo ExceptionInfo { get; set; }

        /// <summary>
        /// Success depends only on ErrorCode. A response with a message but a null or empty code
        /// still counts as successful.
        /// </summary>
        public bool Success
        {
            get { return string.IsNullOrEmpty(ErrorCode); }
        }

        /// <summary>
        /// For a failed response, this traces the code and any non-null message and details, and
        /// passes ExceptionInfo to the logger even when it is null. It then throws a plain
        /// Exception whose message is only the error code. The other fields reach the log but not
        /// the exception.
        /// </summary>
        public void ThrowIfError(ILogProvider logger)
        {
            if (!Success)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "ErrorCode:              " + ErrorCode);

                if (ErrorMessage != null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "ErrorMessage:           " + ErrorMessage);
                }

                if (ErrorAdditionalDetails != null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "ErrorAdditionalDetails: " + ErrorAdditionalDetails);
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), ExceptionInfo);
                throw new Exception(ErrorCode);
            }
        }

        /// <summary>
        /// Unlike ThrowIfError, this writes all three lines even when the values are null, then
        /// appends the exception details only if present.
        /// </summary>
        public virtual void LogTo(StringBuilder builder)
        {
            builder.AppendLine($"\tError Code:  {ErrorCode}");
            builder.AppendLine($"\tError Message:  {ErrorMessage}");
            builder.AppendLine($"\tError Additional Details:  {ErrorAdditionalDetails}");
            ExceptionInfo?.LogTo(builder);
        }

        /// <summary>
        /// A null ex leaves ErrorCode null, so Success is true. For example, an AggregateException
        /// wrapping an exception with message "X" gives ErrorCode "X", while ErrorMessage and the
        /// details stay null.
        /// </summary>
        public BaseResponse(Exception ex)
        {
            // Aggregate exceptions (Task.WhenAll, ...) are trouble, we should report 1st inner exception instead
            if (ex is AggregateException)
            {
                ErrorCode = ex.InnerException?.Message ?? null;
            }
            else
            {
                ErrorCode = ex?.Message ?? null;
            }
        }

        public BaseResponse()
        {
        }
    }
}
