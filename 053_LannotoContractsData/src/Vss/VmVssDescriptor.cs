/*
 * A serializable VSS description of one virtual machine: its id, its details, its file locations,
 * and whether fetching its XML files failed while exclusions were present.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Vss
{
	[DataContract]
	public class VmVssDescriptor
	{
		[DataMember]
		public string VmId;

		[DataMember]
		public VirtualMachine VirtualMachineDetails;

		[DataMember]
		public List<FileLocationDetails> FileLocationDetails;

		[DataMember]
		public bool GetXmlFilesFailedWithExclusionsPresent;
	}
}
