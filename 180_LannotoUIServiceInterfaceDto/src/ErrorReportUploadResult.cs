/*
 * Outcome of an error report upload, as a bool plus a SimpleResponse.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.ComponentModel.Design;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class ErrorReportUploadResult
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportUploadResult()
        {
            // Successful by default, so a caller that only sets Result sends Success true unless
            // it changes the response.
            SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }
}
