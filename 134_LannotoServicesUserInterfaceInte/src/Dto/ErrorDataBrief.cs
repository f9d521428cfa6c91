/*
 * Carries error data text together with the context it belongs to.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ErrorDataBrief
    {
        [DataMember]
        public string ErrorData { get; set; }

        [DataMember]
        public string Context { get; set; }
    }
}
