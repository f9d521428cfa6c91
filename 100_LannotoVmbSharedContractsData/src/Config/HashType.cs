using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// NoHash is value 0, so a default-initialised setting means no hash.
    /// </summary>
    [DataContract]
    public enum HashType
    {
        [EnumMember]
        NoHash,
        [EnumMember]
        Sha384Managed,
        [EnumMember]
        SignedMD5,
        [EnumMember]
        Pbkdf2,
        // Appended for the MSP client (294), which names them.
        [EnumMember] SHA1
    }
}
