/*
 * Describes one backup realm by its RealmId, whether it is encrypted, and a RequireEncryptionKey
 * flag.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRestorableRealm
    {
        [DataMember] public string RealmId { get; set; }
        [DataMember] public bool IsEncrypted { get; set; }
        [DataMember] public bool RequireEncryptionKey { get; set; }
    }
}
