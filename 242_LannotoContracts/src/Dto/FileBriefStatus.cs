using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Successful is 0, so a default value of this type means Successful.
    /// </summary>
    [DataContract]
    public enum FileBriefStatus
    {
        [EnumMember]
        Successful,
        [EnumMember]
        Skipped,
        [EnumMember]
        Error
    }
}
