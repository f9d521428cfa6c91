/*
 * Adds a username, password and domain to the backup location record. Because both classes are
 * data contracts, the payload carries the base fields as well.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class BackupLocationWithCredentails : BackupLocation
    {
        #region Members
        [DataMember]
        public string CredentialUsername { get; set; }
        [DataMember]
        public string CredentialPassword { get; set; }
        [DataMember]
        public string CredentialDomain { get; set; }
        #endregion
    }
}
