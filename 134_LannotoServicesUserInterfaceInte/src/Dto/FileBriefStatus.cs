using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	/// <summary>
	/// Carries EnumMember attributes, like the enums in InstructionStatus.
	/// </summary>
	[DataContract]
	public enum FileBriefStatus
	{
		[EnumMember]
		Successful,
		[EnumMember]
		Skipped,
		[EnumMember]
		Error,
	}
}
