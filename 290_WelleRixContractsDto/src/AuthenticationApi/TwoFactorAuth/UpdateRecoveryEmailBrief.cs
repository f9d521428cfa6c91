/*
 * Carries a new recovery email together with a password; validation requires both, while the
 * two-factor token may stay null.
 */
using WelleRix.Contracts.Dto.Audit;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AuthenticationApi.TwoFactorAuth
{
	[DataContract]
	public class UpdateRecoveryEmailBrief
	{
		[DataMember]
		[Required]
		public string RecoveryEmail { get; set; }

		[DataMember]
		[AuditIgnore]
		[Required]
		[DataType(DataType.Password)]
		public string Password { get; set; }

		/// <summary>
		/// Unlike the other two members, this one has no Required attribute.
		/// </summary>
		[DataMember]
		[AuditIgnore]
		public string TwoFaToken { get; set; }
	}
}
