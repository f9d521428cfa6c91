namespace Lannoto.RestService.Interface.Responses
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the response which encapsulates a response which only contains the most basic BaseResponse.
    /// </summary>
    [DataContract]
    public class SimpleResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        [DataMember]
        public string Data { get; set; }
    }
}
