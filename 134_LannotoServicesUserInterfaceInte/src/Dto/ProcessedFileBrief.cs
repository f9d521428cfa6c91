/*
 * Carries one file's processing outcome over a data contract: its path, error text, and
 * integer-coded status and progress.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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
