/*
 * Carries a list of virtual machine reference strings so one request can name several machines.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface
{
	[DataContract]
	public class BatchOperationData
	{
		[DataMember]
		public List<string> LannotoVirtualMachineRefs { get; set; }
	}
}
