/*
 * Carries a credential id with a username, a password and its confirmation; AccountBrief derives
 * from it.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CredentialBrief
    {
        [DataMember(Name = "credentialId")]
        public string CredentialId { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Nothing in this type compares ConfirmPassword with Password.
        /// </summary>
        [DataMember(Name = "confirmPassword")]
        public string ConfirmPassword { get; set; }
    }
}
