/*
 * Returns one virtual machine's backup settings object together with the base success and error
 * fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using VmBackupSettingsData = Lannoto.Contracts.Data.Rest.VmBackupSettingsData;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class VirtualMachineSettingsResponse : BaseResponse
	{
		/// <summary>
		/// No constructor sets it, so it stays null until assigned.
		/// </summary>
		[DataMember]
		public VmBackupSettingsData VirtualMachineSettings { get; set; }
	}
}
