/*
 * Serializable result of generating an error report: a success flag, the report's full path and
 * its directory path, and a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ErrorReportGenerationResult
    {
        [DataMember] public bool Result { get; set; }
        [DataMember] public string FullPath { get; set; }
        [DataMember] public string DirectoryPath { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
