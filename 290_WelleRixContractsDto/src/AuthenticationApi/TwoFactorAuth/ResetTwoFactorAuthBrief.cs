/*
 * Carries a username, password and activation token for resetting two-factor authentication, and
 * validation requires all three.
 */
using WelleRix.Contracts.Dto.Audit;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AuthenticationApi.TwoFactorAuth
{
	[Serializable]
	[DataContract]
	public class ResetTwoFactorAuthBrief
	{
		[DataMember]
		[Required]
		public string Username { get; set; }

		/// <summary>
		/// DataType.Password only tells UI tooling how to render the value; it does not validate
		/// it.
		/// </summary>
		[DataMember]
		[AuditIgnore]
		[Required]
		[DataType(DataType.Password)]
		public string Password { get; set; }

		[DataMember]
		[AuditIgnore]
		[Required]
		public string ActivationToken { get; set; }
	}
}
