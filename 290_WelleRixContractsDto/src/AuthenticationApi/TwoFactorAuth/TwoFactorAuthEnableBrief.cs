/*
 * Carries the data for enabling two-factor authentication; only the password is required, so the
 * recovery email and token may stay null.
 */
using WelleRix.Contracts.Dto.Audit;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AuthenticationApi.TwoFactorAuth
{
	[DataContract]
    public class TwoFactorAuthEnableBrief
    {
        [DataMember]
        public string RecoveryEmail { get; set; }

		/// <summary>
		/// Marked AuditIgnore, like the password below.
		/// </summary>
		[AuditIgnore]
		[DataMember]
		public string TwoFaToken { get; set; }

		[AuditIgnore]
		[Required]
		[DataType(DataType.Password)]
		[DataMember]
		public string Password { get; set; }
	}
}
