using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    /// <summary>
    /// A file left out of backups, with the reason.
    /// </summary>
    [DataContract]
    public class SkippedFile
    {
        [DataMember]
        public string SkippedFileId { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public SkippedFileReason SkippedFileReason { get; set; }
    }
}
