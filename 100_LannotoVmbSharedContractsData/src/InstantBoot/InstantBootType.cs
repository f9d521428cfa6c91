using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.InstantBoot
{
    /// <summary>
    /// Explicit values start at 1, so 0 is no named type and marks an unset value.
    /// </summary>
    [DataContract]
    public enum InstantBootType
    {
        [EnumMember]
        Type1 = 1,
        [EnumMember]
        Type2 = 2
    }
}
