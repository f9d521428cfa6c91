/*
 * Converts cloud SDK results, with and without a data payload, into the offsite-server
 * AosCloudResult types. The two public extension methods copy the HTTP status code, and the data
 * where there is any. They pass the outcome and any error details through private helpers that
 * translate each enum case by case. Null error details stay null. An Outcome or ErrorSeverity
 * value with no matching case throws NotImplementedException, so the whole conversion fails.
 */
using System;
using System.Net;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.Contracts.OffsiteServer.Data;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosCloudResultMapper
    {
        /// <summary>
        /// Data is handed on as it is; ErrorDetails is translated only when the SDK result has
        /// some, otherwise the AosCloudResult gets null.
        /// </summary>
        public static AosCloudResult<T> ToAosCloudResult<T>(this CloudReturnResult<T> cloudReturnResult)
        {
            return new AosCloudResult<T>(
                cloudReturnResult.HttpStatusCode,
                outcome: cloudReturnResult.Outcome.ToAosCloudOutcome(),
                data: cloudReturnResult.Data,
                errorDetails: cloudReturnResult.ErrorDetails?.ToAosCloudErrorDetails());
        }

        /// <summary>
        /// Same mapping as the generic overload, for results that carry no Data, so only status,
        /// outcome and error details are passed on.
        /// </summary>
        public static AosCloudResult ToAosCloudResult(this CloudReturnResult cloudReturnResult)
        {
            return new AosCloudResult(
                cloudReturnResult.HttpStatusCode,
                cloudReturnResult.Outcome.ToAosCloudOutcome(),
                cloudReturnResult.ErrorDetails?.ToAosCloudErrorDetails());
        }

        /// <summary>
        /// Maps Error, Success and Warning by name; the mapping is one-to-one, so an outcome keeps
        /// its meaning across the boundary.
        /// </summary>
        private static AosCloudOutcome ToAosCloudOutcome(this Outcome outcome)
        {
            switch (outcome)
            {
                case Outcome.Error:
                    {
                        return AosCloudOutcome.Error;

                    }
                case Outcome.Success:
                    {
                        return AosCloudOutcome.Success;

                    }
                case Outcome.Warning:
                    {
                        return AosCloudOutcome.Warning;

                    }
                // Any other Outcome value, including an undefined cast integer, lands here and
                // throws instead of being turned into a default outcome.
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// ErrorCode and Message are copied as they are; only Severity needs an enum translation.
        /// </summary>
        private static AosCloudErrorDetails ToAosCloudErrorDetails(this ErrorDetails errorDetails)
        {
            return new AosCloudErrorDetails(
                errorDetails.ErrorCode,
                errorDetails.Message,
                errorDetails.Severity.ToAosCloudErrorSeverity());
        }

        /// <summary>
        /// Critical, Minor and Major map by name; any other value throws, which makes the enclosing
        /// ToAosCloudResult call fail as well.
        /// </summary>
        private static AosCloudErrorSeverity ToAosCloudErrorSeverity(this ErrorSeverity errorSeverity)
        {
            switch (errorSeverity)
            {
                case ErrorSeverity.Critical:
                    {
                        return AosCloudErrorSeverity.Critical;

                    }
                case ErrorSeverity.Minor:
                    {
                        return AosCloudErrorSeverity.Minor;

                    }
                case ErrorSeverity.Major:
                    {
                        return AosCloudErrorSeverity.Major;

                    }
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
