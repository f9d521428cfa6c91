/*
 * Serializable result envelope: a success flag plus error code, message and extra detail strings
 * for reporting a failed call.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BaseResponse
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string ErrorAdditionalDetails { get; set; }
    }
}
