/*
 * Generic reply envelope: a success flag, string data and an integer result code, an error code,
 * header and message with integer display type and severity, and an optional action given by
 * HasAction, Operation and Action, all under camelCase keys.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class SimpleResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "returnResultCode")]
        public int ReturnResultCode { get; set; }

        [DataMember(Name = "errorCode")]
        public string ErrorCode { get; set; }

        [DataMember(Name = "errorHeader")]
        public string ErrorHeader { get; set; }

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Display type and severity are plain ints, so their meaning rests on codes shared by
        /// producer and consumer.
        /// </summary>
        [DataMember(Name = "errorDisplayType")]
        public int ErrorDisplayType { get; set; }

        [DataMember(Name = "errorMessageSeverity")]
        public int ErrorMessageSeverity { get; set; }

        [DataMember(Name = "hasAction")]
        public bool HasAction { get; set; }

        [DataMember(Name = "operation")]
        public string Operation { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }
    }
}
