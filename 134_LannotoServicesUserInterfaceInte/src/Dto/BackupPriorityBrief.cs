/*
 * Pairs a backup location pool ID with an optional priority, where null stays distinct from zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupPriorityBrief
    {
        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public int? BackupPriority { get; set; }
    }
}
