/*
 * Service call results: an outcome, an optional typed payload, and error information as JSON text
 * built from a resource key.
 */
using System.Runtime.Serialization;
using Lannoto.WindowsAgent.Contracts;
using Resource = Lannoto.PhysicalBackup.Resources.Strings.CoreServiceStrings;
using Lannoto.Common.Error;

namespace Lannoto.PhysicalBackup.Contracts.Data.Results
{
    [DataContract]
    public class ServiceReturnResult
    {
        /// <summary>
        /// A null or empty errorKey leaves ErrorInfo null. Otherwise ErrorInfo pairs the key with
        /// the CoreServiceStrings resource type and is stored as its JSON string.
        /// </summary>
        public ServiceReturnResult(Outcome outcome, string errorKey = null)
        {
            Outcome = outcome;

            if (!string.IsNullOrEmpty(errorKey))
                ErrorInfo = new ErrorInfo(errorKey, typeof(Resource)).ToJsonString();
        }

        [DataMember]
        public Outcome Outcome { get; set; }

        [DataMember]
        public string ErrorInfo { get; set; }
    }

    [DataContract]
    public class ServiceReturnResult<T>
    {
        public ServiceReturnResult(Outcome outcome, T data, string errorKey = null)
        {
            Data = data;
            Outcome = outcome;

            if (!string.IsNullOrEmpty(errorKey))
                ErrorInfoJson = new ErrorInfo(errorKey, typeof(Resource)).ToJsonString();
        }

        [DataMember]
        public Outcome Outcome { get; set; }

        [DataMember]
        public T Data { get; set; }

        /// <summary>
        /// Unlike in the non-generic type, the error text is named ErrorInfoJson, and only this
        /// class can set it.
        /// </summary>
        [DataMember]
        public string ErrorInfoJson { get; private set; }
    }
}
