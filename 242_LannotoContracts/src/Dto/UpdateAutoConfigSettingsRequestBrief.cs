/*
 * Pairs security challenge credentials with the auto-configuration settings they accompany in one
 * update request.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class UpdateAutoConfigSettingsRequestBrief
	{
		[DataMemberAttribute]
		public SecurityChallengeCredentialsBrief SecurityChallengeCredentials { get; set; }
		[DataMemberAttribute]
		public AutoConfigurationSettingsBrief AutoConfigurationSettingBrief { get; set; }
	}
}
