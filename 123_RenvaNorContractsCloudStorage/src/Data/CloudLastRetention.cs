/*
 * Data-contract record holding the time retention last ran.
 */
using System;
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	[DataContract]
	public class CloudLastRetention
	{
		[DataMember]
		public DateTime LastRetentionTime { get; set; }
	}
}
