/*
 * Result of generating an error report: a success flag, the report's full path and its directory,
 * plus a SimpleResponse.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.ComponentModel.Design;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class ErrorReportGenerationResult
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string DirectoryPath { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportGenerationResult()
        {
            // Starts the response as successful with no data. DataContractSerializer does not run
            // constructors, so this default applies only to objects created in code.
            SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }
}
