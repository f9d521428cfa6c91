/*
 * Adds reset details to VirtualMachineBrief: a location label, a text reason, an integer-coded
 * required reason, and whether the location is primary.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ResetFlagBrief : VirtualMachineBrief
	{
		[DataMember]
		public string LocationLabel { get; set; }
		[DataMember]
		public string ResetReason { get; set; }
		[DataMember]
		public int ResetRequiredReason { get; set; }
		[DataMember]
		public bool IsPrimaryLocation { get; set; }

		public ResetFlagBrief()
		{
		}
	}
}
