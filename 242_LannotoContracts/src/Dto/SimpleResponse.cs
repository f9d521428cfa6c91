/*
 * Extends BaseResponse with a string Data payload and an integer result code. It also adds error
 * display details: a header, display type and severity as integers, plus a HasAction flag with
 * operation and action strings.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SimpleResponse : BaseResponse
    {
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public int ReturnResultCode { get; set; }

        [DataMember]
        public string ErrorHeader { get; set; }

        [DataMember]
        public int ErrorDisplayType { get; set; }

        [DataMember]
        public int ErrorMessageSeverity { get; set; }

        [DataMember]
        public bool HasAction { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Action { get; set; }
    }
}
