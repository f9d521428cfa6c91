/*
 * Carries one password string, serialized under the name password.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ConfigBackupPasswordBrief
    {
        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
