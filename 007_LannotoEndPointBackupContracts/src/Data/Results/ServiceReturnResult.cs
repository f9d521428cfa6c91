/*
 * Results returned by service calls: an Outcome, optional data, and error details stored both as
 * JSON and as a resolved message. Each type has one constructor that builds the error from a
 * resource key and type, and one that takes it from a LannotoError. GetErrorInfo on the
 * non-generic type parses the JSON back.
 */
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.WindowsAgent.Contracts;
using System;
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Results
{
    [DataContract]
    public class ServiceReturnResult<T>
    {
        public ServiceReturnResult(Outcome outcome, T data, string errorKey = null, Type resourceType = null)
        {
            this.Data = data;
            this.Outcome = outcome;

            // Error fields are filled only when the key is non-empty and the resource type is
            // non-null; otherwise ErrorInfoJson and ErrorMessage stay null.
            if (!String.IsNullOrEmpty(errorKey) && resourceType != null)
            {
                var errorInfo = new ErrorInfo(errorKey, resourceType);
                this.ErrorInfoJson = JsonErrorInfoMappers.ToJsonString(errorInfo);
                this.ErrorMessage = errorInfo.Resolve(null).Message;
            }
        }

        public ServiceReturnResult(Outcome outcome, T data, LannotoError ex)
        {
            this.Data = data;
            this.Outcome = outcome;

            // A null error leaves both error fields null, so only Outcome and Data are set.
            if (ex != null)
            {
                this.ErrorInfoJson = JsonErrorInfoMappers.ToJsonString(ex.ErrorInfo);
                this.ErrorMessage = ex.ResolvedErrorInfo.Message;
            }
        }

        [DataMember]
        public Outcome Outcome { get; set; }
        [DataMember]
        public T Data { get; set; }
        [DataMember]
        public string ErrorInfoJson { get; private set; }
        [DataMember]
        public string ErrorMessage { get; private set; }
    }

    [DataContract]
    public class ServiceReturnResult
    {
        public ServiceReturnResult(Outcome outcome, string errorKey = null, Type resourceType = null)
        {
            this.Outcome = outcome;

            if (!String.IsNullOrEmpty(errorKey) && resourceType != null)
            {
                var errorInfo = new ErrorInfo(errorKey, resourceType);
                this.ErrorInfoJson = JsonErrorInfoMappers.ToJsonString(errorInfo);
                this.ErrorMessage = errorInfo.Resolve(null).Message;
            }
        }

        public ServiceReturnResult(Outcome outcome, LannotoError ex)
        {
            this.Outcome = outcome;

            if (ex != null)
            {
                this.ErrorInfoJson = JsonErrorInfoMappers.ToJsonString(ex.ErrorInfo);
                this.ErrorMessage = ex.ResolvedErrorInfo.Message;
            }
        }

        [DataMember]
        public Outcome Outcome { get; set; }
        /// <summary>
        /// Unlike in the generic type, ErrorInfoJson here has a public setter, so the JSON can be
        /// replaced after construction.
        /// </summary>
        [DataMember]
        public string ErrorInfoJson { get; set; }
        [DataMember]
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Returns null when ErrorInfoJson is null or empty. It also returns null when parsing
        /// throws, after logging a warning with the exception, and it never rethrows.
        /// </summary>
        public ErrorInfo GetErrorInfo()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.ErrorInfoJson))
                    return JsonErrorInfoMappers.ToErrorInfo(this.ErrorInfoJson);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to read error info ", ex, this);
            }

            return null;
        }
    }
}
