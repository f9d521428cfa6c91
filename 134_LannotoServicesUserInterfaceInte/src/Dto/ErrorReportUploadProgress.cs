/*
 * Serializable progress update for an error report upload, holding an integer percentage, an
 * activity text and a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ErrorReportUploadProgress
    {
        [DataMember] public int ProgressPercentage { get; set; }
        [DataMember] public string Activity { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
