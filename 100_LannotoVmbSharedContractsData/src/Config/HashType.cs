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
        [EnumMember] SHA1,
        // The offsite server library's (264) names.
        none = NoHash,
        HashPdkdf2 = Pbkdf2,
        [EnumMember] Lannoto = 5,
        [EnumMember] Rijndael = 6,
        // Appended for the engine (221), which names them.
        [EnumMember] Unknown = 7,
        [EnumMember] MD5 = 8
    }
}
