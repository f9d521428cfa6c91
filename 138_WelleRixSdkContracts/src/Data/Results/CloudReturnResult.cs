/*
 * Result wrappers returned by the API interfaces, carrying an HTTP status, an Outcome and optional
 * ErrorDetails. The generic form adds a Data payload of type T; neither class derives from the
 * other, so code handling both must treat them separately.
 */
using System.Net;
using WelleRix.Sdk.Contracts.Enums.Results;

namespace WelleRix.Sdk.Contracts.Data.Results
{
    public class CloudReturnResult
    {
        public CloudReturnResult(HttpStatusCode httpStatusCode, Outcome outcome, ErrorDetails errorDetails = null)
        {
            HttpStatusCode = httpStatusCode;
            ErrorDetails = errorDetails;
            Outcome = outcome;
        }

        public HttpStatusCode HttpStatusCode { get; set; }

        public Outcome Outcome { get; set; }

        public ErrorDetails ErrorDetails { get; set; }
    }

    public class CloudReturnResult<T>
    {
        /// <summary>
        /// Example: passing HttpStatusCode.OK, Outcome.Successful and "abc" leaves ErrorDetails
        /// null and Data "abc".
        /// </summary>
        public CloudReturnResult(HttpStatusCode httpStatusCode, Outcome outcome, T data, ErrorDetails errorDetails = null)
        {
            HttpStatusCode = httpStatusCode;
            Data = data;
            ErrorDetails = errorDetails;
            Outcome = outcome;
        }

        public HttpStatusCode HttpStatusCode { get; set; }

        public Outcome Outcome { get; set; }
       
        public ErrorDetails ErrorDetails { get; set; }

        public T Data { get; set; }
    }
}
