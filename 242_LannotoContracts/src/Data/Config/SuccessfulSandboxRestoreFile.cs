using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// One restored file path, held in the Files list of a SuccessfulSandboxRestore.
    /// </summary>
    [DataContract]
    public class SuccessfulSandboxRestoreFile : IIdentifiable
    {
        /// <summary>
        /// ID for a successful sandbox restore file.
        /// May or may not match with file ids.
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// The file path indicating what file was restored to
        /// a sandbox restore.
        /// </summary>
        [DataMember]
        public string FilePath { get; set; }
    }
}
