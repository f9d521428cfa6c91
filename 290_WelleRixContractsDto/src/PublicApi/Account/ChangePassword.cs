/*
 * Password change request for an account. The account id and the old and new passwords are marked
 * Required, while TwoFaToken is optional.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class ChangePassword
    {
        [DataMember]
        [Required]
        public string AccountId { get; set; }
        [DataMember]
        [Required]
        [DataType(DataType.Password)]
        public string OldPassword { get; set; }
        [DataMember]
        [Required]
        [DataType(DataType.Password)]
        public string NewPassword { get; set; }
        [DataMember]
        public string TwoFaToken { get; set; }
    }
}
