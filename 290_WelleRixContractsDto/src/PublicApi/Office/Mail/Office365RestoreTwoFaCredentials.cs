/*
 * Holds an account email, a password and an optional TOTP code. The DataType attributes only hint
 * at how values are shown or entered and do not check their format.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    public class Office365RestoreTwoFaCredentials
    {
        [DataMember][Required][DataType(DataType.EmailAddress)]
        public string AccountEmail { get; set; }




        [DataMember][Required][DataType(DataType.Password)]
        public string AccountPassword { get; set; }




        [DataMember]
        public string AccountTotpCode { get; set; }
    }
}
