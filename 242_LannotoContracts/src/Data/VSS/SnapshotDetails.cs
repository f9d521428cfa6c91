/*
 * Serializable outcome of a snapshot: an identifier, string-keyed exclusion lists of key/value
 * pairs, VSS metadata strings, two maps from string keys to exceptions (CrashConsistentVms and
 * RemovedVms), VSS descriptors and a list of successful VM names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Vss;

namespace Lannoto.Contracts.Data.VSS
{
	[DataContract]
	public class SnapshotDetails
	{
		/// <summary>
		/// Every collection starts empty so callers can add entries directly; deserialization with
		/// DataContractSerializer skips this constructor, so members absent from a message stay
		/// null.
		/// </summary>
		public SnapshotDetails()
		{
			this.AdditionalExclusions = new Dictionary<string, List<KeyValuePair<string, string>>>();
			this.VssMetadataCollection = new Dictionary<string, string>();
			this.CrashConsistentVms = new Dictionary<string, Exception>();
			this.RemovedVms = new Dictionary<string, Exception>();
			this.VssVmDescriptors = new List<VmVssDescriptor>();
			this.SuccessfulVms = new List<string>();
		}

		[DataMember]
		public string Identifier { get; set; }
		
		[DataMember]
		public Dictionary<string, List<KeyValuePair<string, string>>> AdditionalExclusions { get; set; }

		[DataMember]
		public Dictionary<string, string> VssMetadataCollection { get; set; }

		[DataMember]
		public Dictionary<string, Exception> CrashConsistentVms { get; set; }

		[DataMember]
		public Dictionary<string, Exception> RemovedVms { get; set; }

		[DataMember]
		public List<VmVssDescriptor> VssVmDescriptors { get; set; }

		[DataMember]
		public List<string> SuccessfulVms { get; set; }
	}
}
