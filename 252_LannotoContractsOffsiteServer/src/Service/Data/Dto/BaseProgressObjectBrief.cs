/*
 * Reports the progress of a running operation: a current and total count, file counts, step
 * counts, and flags such as whether the user may abort or pause it.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    /// <summary>
    /// DataMember has no Name here, so each member serializes under its property name, unlike most
    /// of the contracts beside it.
    /// </summary>
    [DataContract]
    public class BaseProgressObjectBrief
    {
        [DataMember]
        public bool ShowingCurrentInBytes { get; set; }
        
        [DataMember]
        public long BytesPerSecond { get; set; }

        [DataMember]
        public long Current { get; set; }

        /// <summary>
        /// Current and Total are not checked against each other, so a reader computing a percentage
        /// must handle a Total of zero.
        /// </summary>
        [DataMember]
        public long Total { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }
        
        [DataMember]
        public string CurrentOperationCode { get; set; }

        [DataMember]
        public string CurrentSubOperationCode { get; set; }

        [DataMember]
        public int FileCurrent { get; set; }

        [DataMember]
        public int FileTotal { get; set; }
        
        [DataMember]
        public string CurrentFilePath { get; set; }

        [DataMember]
        public bool AllowAbort { get; set; }

        [DataMember]
        public bool AllowPause { get; set; }

        [DataMember]
        public bool CurrentlyPaused { get; set; }

        [DataMember]
        public bool GroupProgress { get; set; }

        [DataMember]
        public int CurrentStep { get; set; }

        [DataMember]
        public int TotalSteps { get; set; }

        [DataMember]
        public bool Visible { get; set; }
    }
}
