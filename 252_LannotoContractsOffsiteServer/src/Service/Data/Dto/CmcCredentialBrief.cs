/*
 * Holds an access key, an email and a password, nested as the credentials inside
 * CmcRegistrationBrief.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CmcCredentialBrief
    {
        [DataMember(Name = "accessKey")]
        public string AccessKey { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
