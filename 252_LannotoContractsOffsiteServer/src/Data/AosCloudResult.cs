/*
 * Carries the result of a call to AOS Cloud: the HTTP status code, a three-way outcome, optional
 * error details and, in the generic form, the returned data. Both result classes take every value
 * through their constructors and keep them as settable properties afterwards.
 */
using System.Net;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    /// <summary>
    /// Success and Error share values with Successful and Failed, so comparisons treat each pair as
    /// equal and formatting a value may print either name.
    /// </summary>
    public enum AosCloudOutcome
    {
        Successful,
        Warning,
        Failed,
        // The names the console link (140) uses.
        Success = Successful,
        Error = Failed
    }

    /// <summary>
    /// Code, message and severity are set together by the constructor, and the class has no
    /// parameterless constructor.
    /// </summary>
    public class AosCloudErrorDetails
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public AosCloudErrorSeverity Severity { get; set; }

        public AosCloudErrorDetails(string errorCode, string message, AosCloudErrorSeverity severity)
        {
            ErrorCode = errorCode;
            Message = message;
            Severity = severity;
        }
    }

    /// <summary>
    /// This is a wrapper for the data returned by calls to AOS Cloud.
    /// </summary>
    /// <typeparam name="T">Type of <see cref="Data"/></typeparam>
    public class AosCloudResult<T>
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public AosCloudOutcome Outcome { get; set; }

        public AosCloudErrorDetails ErrorDetails { get; set; }

        public T Data { get; set; }

        /// <summary>
        /// Error details default to null, so successful results can leave them out; data is stored
        /// as given, including default(T).
        /// </summary>
        public AosCloudResult(HttpStatusCode httpStatusCode, AosCloudOutcome outcome, T data, AosCloudErrorDetails errorDetails = null)
        {
            HttpStatusCode = httpStatusCode;
            Outcome = outcome;
            Data = data;
            ErrorDetails = errorDetails;
        }
    }

    /// <summary>
    /// Form of the result above for calls that return no data; the two classes share no base type,
    /// so code handling both must treat them separately.
    /// </summary>
    public class AosCloudResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public AosCloudOutcome Outcome { get; set; }

        public AosCloudErrorDetails ErrorDetails { get; set; }

        public AosCloudResult(HttpStatusCode httpStatusCode, AosCloudOutcome outcome, AosCloudErrorDetails errorDetails = null){
            HttpStatusCode = httpStatusCode;
            Outcome = outcome;
            ErrorDetails = errorDetails;
        }
    }
}
