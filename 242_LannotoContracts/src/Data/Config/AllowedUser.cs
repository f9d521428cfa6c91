/*
 * Serializable record that ties an identifiable user's credentials to an interface setting id,
 * with a flag that chooses Lannoto authentication over other login.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class AllowedUser: IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string InterfaceSettingId { get; set; }

        [DataMember]
        public Credential Credentials { get; set; }

        [DataMember]
        public bool IsLannotoAuthentication { get; set; }
    }
}
