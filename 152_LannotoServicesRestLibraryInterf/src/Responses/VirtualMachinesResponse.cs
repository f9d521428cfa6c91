/*
 * Adds a list of virtual machines to the base success and error fields.
 */
using Lannoto.Services.Rest.Library.Interface.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.Responses
{
	[DataContract]
	public class VirtualMachinesResponse : BaseResponse
	{
		[DataMember]
		public List<VirtualMachine> VirtualMachines { get; set; }

		/// <summary>
		/// Starts with an empty list so callers can iterate without a null check.
		/// </summary>
		public VirtualMachinesResponse()
		{
			VirtualMachines = new List<VirtualMachine>();
		}
	}
}
