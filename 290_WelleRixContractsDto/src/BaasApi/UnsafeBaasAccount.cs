using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;

namespace WelleRix.Contracts.Dto.BaasApi
{
    /// <summary>
    /// Offsite storage account to add, with the backup location it is created on.
    /// </summary>
    [DataContract]
    public class UnsafeBaasAccount
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string GrantedToEntityId { get; set; }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }
    }
}
