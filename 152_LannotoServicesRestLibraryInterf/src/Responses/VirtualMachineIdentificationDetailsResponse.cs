using Lannoto.Services.Rest.Library.Interface.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	/// <summary>
	/// Adds a list of virtual machine identification records to the base success and error fields;
	/// the property shares its element type's name.
	/// </summary>
	[DataContract]
	public class VirtualMachineIdentificationDetailsResponse : BaseResponse
	{
		[DataMember]
		public List<VirtualMachineIdentificationDetails> VirtualMachineIdentificationDetails { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public VirtualMachineIdentificationDetailsResponse()
		{
			VirtualMachineIdentificationDetails = new List<VirtualMachineIdentificationDetails>();
		}
	}
}
