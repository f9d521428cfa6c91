/*
 * Data contract reply wrapping a single backup location pool brief; unlike its siblings it has no
 * Serializable attribute.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    public class BackupLocationPoolResponse
    {
        [DataMember]
        public BackupLocationPoolBrief BackupLocationPool { get; set; }
    }
}
