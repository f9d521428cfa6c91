namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the OperationDetails; a DTO encapsulating all of the general details of a restore operation.
    /// </summary>
    [DataContract]
    public class OperationRestoreDetails
    {
        /// <summary>
        /// Gets or sets the DateTime of the operation.
        /// Formatted in local time a "yyyy-MM-ddTHH:mm:ss" string.
        /// </summary>
        /// <value>
        /// The DateTime of the operation execution.
        /// </value>
        [DataMember]
        public string DateTime { get; set; }

        /// <summary>
        /// Gets or sets the duration of this operation.
        /// </summary>
        /// <value>
        /// The Duration of this operation in seconds.
        /// </value>
        [DataMember]
        public long Duration { get; set; }

        /// <summary>
        /// Gets or sets the successfulness of this operation.
        /// </summary>
        /// <value>
        /// Values can be:
        ///  OPERATION_STARTED
        ///  OPERATION_FINISHED_OK
        ///  OPERATION_FINISHED_OK_WITH_WARNINGS
        ///  OPERATION_FINISHED_WITH_ERRORS
        ///  OPERATION_ABORTED
        ///  OPERATION_ABORT_CRASHED
        /// </value>
        [DataMember]
        public string Result { get; set; }

        /// <summary>
        /// Gets or sets the path where this operation took place.
        /// </summary>
        /// <value>
        /// The Location of this operation.
        /// </value>
        [DataMember]
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the errors which might have occured during this operation.
        /// </summary>
        /// <value>
        /// The Error string of the most significant error messages that occured during this operation.
        /// </value>
        [DataMember]
        public string Error { get; set; }

        /// <summary>
        /// Gets or sets the (optional) name of the restored VM if it was restored as a different VM.
        /// </summary>
        /// <value>
        /// The name of the Restored VM if restored as different.
        /// </value>
        [DataMember]
        public string RestoreAsName { get; set; }
    }
}
