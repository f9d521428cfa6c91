using System;
using System.Net;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Resources;

namespace WelleRix.Sdk.Mappers
{
    /// <summary>
    ///     Class to map HTTP response and cloud service responses to
    ///     <see cref="CloudReturnResult" /> or <see cref="CloudReturnResult{T}" />.
    /// </summary>
    public static class CloudReturnResultMapper
    {
        #region Private Static Methods
        /// <summary>
        /// Never throws. A blank code or any failure during the resource lookup yields the same
        /// generic English message.
        /// </summary>
        private static string MapErrorCode(string errorCode = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(errorCode))
                {
                    return "An unexpected error occurred.";
                }

                // GetString returns null when no resource has this key. The code itself then
                // becomes the message, so an unknown code such as "E1234" is shown as "E1234".
                var errorMessage = Errors.ResourceManager.GetString(errorCode);
                return string.IsNullOrWhiteSpace(errorMessage) ? errorCode : errorMessage;
            }
            catch (Exception)
            {
                return "An unexpected error occurred.";
            }
        }

        private static string MapExceptionString(Exception exception = null)
        {
            return MapErrorCode(exception?.Message);
        }

        /// <summary>
        /// Returns an empty string rather than throwing, both for a null response and for any
        /// failure during the lookup.
        /// </summary>
        private static string MapHttpResponseString(HttpResponse httpResponse)
        {
            try
            {
                if (httpResponse == null)
                {
                    return string.Empty;
                }

                // Enum.GetName returns null for a status value with no HttpStatusCode member. The
                // lookup with that null key throws, and the catch below turns it into an empty
                // string.
                var name = Enum.GetName(typeof(HttpStatusCode), httpResponse.StatusCode);
                var errorMessage = HttpResponses.ResourceManager.GetString(name);
                // If the status name has no localized text, the numeric code is the message. For
                // example, a status with no resource entry gives "418".
                return string.IsNullOrWhiteSpace(errorMessage)
                    ? Convert.ToInt32(httpResponse.StatusCode).ToString()
                    : errorMessage;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        #endregion

        #region Public Static Methods
        /// <summary>
        ///     Maps an <see cref="HttpResponse" /> into a <see cref="CloudReturnResult" />.
        /// </summary>
        /// <param name="httpResponse">The <see cref="HttpResponse" /> to be processed.</param>
        /// <param name="errorCode">The error code that may have been returned from the cloud service.</param>
        /// <returns>A <see cref="CloudReturnResult" /> containing information on the outcome of an action.</returns>
        public static CloudReturnResult ToCloudReturnResult(this HttpResponse httpResponse, string errorCode = null)
        {
            // These defaults describe a plain success. Each matching range below overwrites all
            // three together.
            var errorSeverity = ErrorSeverity.Info;
            var outcome = Outcome.Successful;
            ErrorDetails error = null;

            // A code outside the ranges below keeps Outcome.Success with a null error. For
            // example, 200 and 204 produce no ErrorDetails.
            var intCode = Convert.ToInt32(httpResponse.StatusCode);

            // Informational
            if (intCode > 99 && intCode < 199)
            {
                errorSeverity = ErrorSeverity.Info;
                outcome = Outcome.Warning;
                // The caller's errorCode takes precedence for both fields. With it, the message
                // comes from the Errors resources. Without it, the code is the numeric status and
                // the message comes from the HttpResponses resources.
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            // Redirection
            if (intCode > 299 && intCode < 399)
            {
                errorSeverity = ErrorSeverity.Warning;
                outcome = Outcome.Warning;
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            // Failure
            if (intCode > 399)
            {
                errorSeverity = ErrorSeverity.Critical;
                outcome = Outcome.Failed;
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            return new CloudReturnResult(httpResponse.StatusCode, outcome, error);
        }

        /// <summary>
        ///     Maps an <see cref="HttpResponse" /> into a <see cref="CloudReturnResult{T}" />.
        /// </summary>
        /// <param name="httpResponse">The <see cref="HttpResponse" /> to be processed.</param>
        /// <param name="data">The <typeparamref name="T" /> object containing the data returned from the cloud service.</param>
        /// <param name="errorCode">The error code that may have been returned from the cloud service.</param>
        /// <typeparam name="T">The data that will be returned.</typeparam>
        /// <returns>
        ///     A <see cref="CloudReturnResult{T}" /> containing information on the outcome of an action along with the data
        ///     returned from the cloud service.
        /// </returns>
        public static CloudReturnResult<T> ToCloudReturnResult<T>(this HttpResponse httpResponse, T data,
            string errorCode = null)
        {
            var errorSeverity = ErrorSeverity.Info;
            var outcome = Outcome.Successful;
            ErrorDetails error = null;

            // Same range rules as the non-generic overload. The data is passed through unchanged
            // whatever the outcome.
            var intCode = Convert.ToInt32(httpResponse.StatusCode);
            
            if (intCode > 99 && intCode < 199)
            {
                errorSeverity = ErrorSeverity.Info;
                outcome = Outcome.Warning;
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            // Redirection
            if (intCode > 299 && intCode < 399)
            {
                errorSeverity = ErrorSeverity.Warning;
                outcome = Outcome.Warning;
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            // Failure
            if (intCode > 399)
            {
                errorSeverity = ErrorSeverity.Critical;
                outcome = Outcome.Failed;
                error = new ErrorDetails(errorCode ?? intCode.ToString(),
                    errorCode != null ? MapErrorCode(errorCode) : MapHttpResponseString(httpResponse), errorSeverity);
            }

            return new CloudReturnResult<T>(httpResponse.StatusCode, outcome, data, error);
        }

        /// <summary>
        ///     Maps an <see cref="Exception" /> into a <see cref="CloudReturnResult" />.
        /// </summary>
        /// <remarks>The outcome of the <see cref="CloudReturnResult" /> return will always be deemed a Failure.</remarks>
        /// <param name="exception">The <see cref="Exception" /> to be processed.</param>
        /// <returns>
        ///     A <see cref="CloudReturnResult" /> containing information on the exception that occured.  This will always
        ///     be deemed a Failure outcome.
        /// </returns>
        public static CloudReturnResult ToCloudReturnResult(this Exception exception)
        {
            // The exception message serves as both the error code and the resource key. A
            // localized entry can therefore replace a known message, while an unknown message is
            // shown as it stands. A null exception throws here when the Message property is read.
            var error = new ErrorDetails(exception.Message, MapExceptionString(exception), ErrorSeverity.Critical);
            // An exception carries no HTTP status, so BadRequest is always reported alongside the
            // Failure outcome.
            return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, error);
        }

        /// <summary>
        ///     Maps an <see cref="Exception" /> into a <see cref="CloudReturnResult{T}" />.
        /// </summary>
        /// <remarks>The outcome of the <see cref="CloudReturnResult{T}" /> return will always be deemed a Failure.</remarks>
        /// <param name="exception">The <see cref="Exception" /> to be processed.</param>
        /// <param name="data">
        ///     The <typeparamref name="T" /> object containing the data returned from the cloud service (if any
        ///     at all).  Could be null.
        /// </param>
        /// <typeparam name="T">The data that will be returned.</typeparam>
        /// <returns>
        ///     A <see cref="CloudReturnResult{T}" /> containing information on the exception that occurred along with the data
        ///     returned from the cloud service.  This will always be deemed a Failure outcome.
        /// </returns>
        public static CloudReturnResult<T> ToCloudReturnResult<T>(this Exception exception, T data = default)
        {
            // The data is kept even on failure, so any partial result stays with the error.
            var error = new ErrorDetails(exception.Message, MapExceptionString(exception), ErrorSeverity.Critical);
            return new CloudReturnResult<T>(HttpStatusCode.BadRequest, Outcome.Failed, data, error);
        }
        #endregion
    }
}
