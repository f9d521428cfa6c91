namespace Lannoto.RestService.Interface.Responses
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the a class which encapsulates the most basic of responses.
    /// </summary>
    [DataContract]
    public class BaseResponse
    {
        /// <summary>
        /// Gets or sets a value indicating whether the operation has finished successfully.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this operation has finished successfully; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the error code of the operation.
        /// </summary>
        /// <value>
        /// If the operation failed, this string will be formatted as 3 number error code. If it was successful, this will be empty.
        /// </value>
        [DataMember]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the error message of this operation.
        /// </summary>
        /// <value>
        /// If the operation failed this string contains a detailed information on why was this operation unsuccessful. If the operation was successful this string will be empty.
        /// </value>
        [DataMember]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Gets or sets the additional details to the error message if those are present
        /// </summary>
        /// <value>
        /// This can carry the exception details in string format or any other additional error details
        /// </value>
        [DataMember]
        public string ErrorAdditionalDetails { get; set; }
    }
}
