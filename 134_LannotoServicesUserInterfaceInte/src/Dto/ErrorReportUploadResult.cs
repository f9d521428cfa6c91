/*
 * Serializable outcome of an error report upload: a boolean result and a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ErrorReportUploadResult
    {
        [DataMember] public bool Result { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
