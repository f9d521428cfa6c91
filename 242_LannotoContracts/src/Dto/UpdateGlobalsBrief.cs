/*
 * Carries two boolean settings for an update of global options.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class UpdateGlobalsBrief
	{
		[DataMemberAttribute]
		public bool CheckForFuture { get; set; }
		[DataMemberAttribute]
		public bool WaitSevenDays { get; set; }
	}
}
