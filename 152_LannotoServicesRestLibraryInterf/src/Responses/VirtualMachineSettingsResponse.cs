using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	/// <summary>
	/// A single settings object, not a list, so it is null unless it is set.
	/// </summary>
	[DataContract]
	public class VirtualMachineSettingsResponse : BaseResponse
	{
		[DataMember]
		public VmBackupSettingsData VirtualMachineSettings { get; set; }
	}
}
