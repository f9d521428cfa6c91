/*
 * Carries one user preference flag as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class UserPreferencesBrief
	{
		[DataMemberAttribute]
		public bool AllowCdpOnVmware { get; set; }
	}
}
