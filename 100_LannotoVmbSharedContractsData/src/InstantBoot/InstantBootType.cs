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
        Type2 = 2,
        // The instant boot manager's (217) names: a short-term boot is discarded, a long-term one
        // is made permanent.
        ShortTerm = Type1,
        LongTerm = Type2
    }
}
