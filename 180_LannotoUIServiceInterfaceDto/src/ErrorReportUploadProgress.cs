/*
 * Progress update for an error report upload: a percentage, an activity text and a SimpleResponse.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.ComponentModel.Design;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class ErrorReportUploadProgress
    {
        [DataMember]
        public int ProgressPercentage { get; set; }

        [DataMember]
        public string Activity { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportUploadProgress()
        {
            // Starts the response as successful with null Data. A deserialized instance instead
            // keeps whatever response arrived on the wire.
            SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }
}
