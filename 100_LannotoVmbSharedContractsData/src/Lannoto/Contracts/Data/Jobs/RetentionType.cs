/*
 * Serializable enum with two members, Scheduled and FreeSpaceWizard.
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
        FreeSpaceWizard
    }
}
