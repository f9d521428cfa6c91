/*
 * Data-contract enum of retention run kinds: Scheduled (0), FreeSpaceWizard (1) or Archive (2).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum RetentionType
    {
        [EnumMember]
        Scheduled,
        [EnumMember]
        FreeSpaceWizard,
        [EnumMember]
        Archive
    }
}
