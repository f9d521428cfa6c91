/*
 * Reports one file's processing: its path, an int status code, an int progress value and an error
 * message, with no link enforced between them.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ProcessedFileBrief
    {
        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public int Progress { get; set; }
    }
}
