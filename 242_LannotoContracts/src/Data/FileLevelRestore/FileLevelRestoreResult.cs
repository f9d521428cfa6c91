/*
 * Serializable result batch holding completion and end-of-result flags, an optional error message,
 * result strings and progress counters.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class FileLevelRestoreResult
    {
        [DataMember]
        public bool Completed;

        [DataMember]
        public bool EndOfResult;

        [DataMember]
        public ErrorMessage ErrorMessage;

        /// <summary>
        /// Starts as an empty array rather than null when an instance is constructed.
        /// </summary>
        [DataMember]
        public string[] Result = { };

        [DataMember]
        public long MaxProgress { get; set; }

        [DataMember]
        public long CurrentProgress { get; set; }
    }
}
