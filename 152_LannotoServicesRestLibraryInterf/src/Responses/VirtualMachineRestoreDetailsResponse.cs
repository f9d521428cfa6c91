using Lannoto.Services.Rest.Library.Interface.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	/// <summary>
	/// Adds a list of virtual machine restore records to the base success and error fields; the
	/// property shares its element type's name.
	/// </summary>
	[DataContract]
	public class VirtualMachineRestoreDetailsResponse : BaseResponse
	{
		[DataMember]
		public List<VirtualMachineRestoreDetails> VirtualMachineRestoreDetails { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public VirtualMachineRestoreDetailsResponse()
		{
			VirtualMachineRestoreDetails = new List<VirtualMachineRestoreDetails>();
		}

	}
}
